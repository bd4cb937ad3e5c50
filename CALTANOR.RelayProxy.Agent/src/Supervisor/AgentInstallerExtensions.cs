/*
 * Checks that an agent installer file has a signature reported as SignedAndTrusted, and returns a
 * success flag with an error message instead of throwing.
 */
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using Microsoft.Security.Extensions;

namespace CALTANOR.RelayProxy.Agent.Supervisor;

public static class AgentInstallerExtensions
{
    /// <summary>
    /// Validates if a <see cref="AgentInstaller"/> is signed
    /// </summary>
    /// <param name="agentInstaller">The installer to validate</param>
    public static (bool IsValid, string? Error) ValidateSignature(this AgentInstaller agentInstaller)
    {
        try
        {
            using var stream = File.OpenRead(agentInstaller.InstallerPath);
            var extractResult = FileSignatureInfo.GetFromFileStream(stream);

            // Every other state, such as unsigned or untrusted, fails with the same fixed message.
            if (extractResult.State != SignatureState.SignedAndTrusted)
                return (false, "Installer signature is not valid");

            return (true, null);
        }
        catch (Exception e)
        {
            // I/O errors, such as a missing installer file, become a failed result carrying the
            // exception message.
            return (false, e.Message);
        }
    }
}
