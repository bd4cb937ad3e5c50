/*
 * Holds one AgentData instance in memory, loaded lazily from data.json in a configured directory
 * and written back as a whole. Callers get the shared instance from GetDataAsync, change it in
 * place, then call SaveChangesAsync; there is no per-field update. One semaphore serialises the
 * first load with saves. Each save writes a temporary file that is then moved over data.json.
 */
using System.Text.Json;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.Models;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence;

/// <summary>
/// Handles the storage of connector configuration in a JSON file.
/// </summary>
public class AgentDataStorage : IDataRepository<AgentData>
{
    private const string CONNECTOR_CONFIG_FILE_NAME = "data.json";
    
    private readonly string connectorConfigFilePath;
    private readonly string connectorConfigDirectory;
    /// <summary>
    /// Once set it is never cleared, so changes made to the file on disk afterwards are not read
    /// back.
    /// </summary>
    private AgentData? cachedData;
    private readonly SemaphoreSlim semaphore = new(1, 1);

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentDataStorage"/> class.
    /// </summary>
    public AgentDataStorage(IOptionsMonitor<AgentOptions> optionsMonitor)
    {
        // The path is fixed at construction; later changes to ConnectorDataPath do not move the
        // file.
        connectorConfigDirectory = optionsMonitor.CurrentValue.ConnectorDataPath;
        connectorConfigFilePath = Path.Combine(connectorConfigDirectory, CONNECTOR_CONFIG_FILE_NAME);
    }
    
    public AgentDataStorage(string dataDirectoryPath)
    {
        connectorConfigDirectory = dataDirectoryPath;
        connectorConfigFilePath = Path.Combine(dataDirectoryPath, CONNECTOR_CONFIG_FILE_NAME);
    }
    
    public async Task<AgentData> GetDataAsync(CancellationToken cancellationToken = default)
    {
        // Already loaded, return cache
        if (cachedData != null)
        {
            return cachedData;
        }
        
        // Load
        await semaphore.WaitAsync(cancellationToken);
        try
        {
            // Retry cached data fetch while waiting (another thread may have loaded it)
            if (cachedData != null)
            {
                return cachedData;
            }
            // A missing file yields default data that exists only in memory until SaveChangesAsync
            // writes it.
            if (!File.Exists(connectorConfigFilePath))
            {
                cachedData = new AgentData();
                return cachedData;
            }

            await using (var fileStream = File.OpenRead(connectorConfigFilePath))
            {
                // A document that deserialises to null throws before the assignment, so the cache
                // stays empty and the next call retries the load.
                cachedData = await JsonSerializer.DeserializeAsync(fileStream, AgentJsonSerializerContext.Default.AgentData, cancellationToken: cancellationToken) ?? throw new InvalidOperationException("Failed to deserialize connector config");
            }
        }
        finally
        {
            semaphore.Release();
        }

        return cachedData;
    }

    public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Nothing to save
        if (cachedData == null)
        {
            return;
        }
        
        await semaphore.WaitAsync(cancellationToken);
        // The temporary file sits in the same directory as data.json, so the final move stays on
        // one volume.
        var tempFile = Path.Combine(connectorConfigDirectory, $"{Guid.NewGuid()}.json");
        try
        {
            // Increment id to detect concurrency issues
            cachedData.RevisionId = Guid.NewGuid();
            
            // Ensure directory exists
            if (!Directory.Exists(connectorConfigDirectory))
            {
                Directory.CreateDirectory(connectorConfigDirectory);
            }

            // Save to temp file first
            await using (var fileStream = File.Create(tempFile))
            {
                await JsonSerializer.SerializeAsync(fileStream, cachedData, AgentJsonSerializerContext.Default.AgentData, cancellationToken: cancellationToken);
            }
            
            // If everything was successful, move the file (overwriting)
            File.Move(tempFile, connectorConfigFilePath, true);
        }
        catch (Exception)
        {
            // Cleanup temp file if exists
            try
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch
            {
            }
            // The original exception is rethrown; a failure during cleanup is swallowed so it
            // cannot mask it.
            throw;
        }
        finally
        {
            semaphore.Release();
        }
    }
}
