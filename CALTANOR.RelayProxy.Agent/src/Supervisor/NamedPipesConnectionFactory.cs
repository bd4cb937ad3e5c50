/*
 * Supplies the SocketsHttpHandler ConnectCallback that opens a client stream on a local named pipe
 * instead of a socket, so HTTP/2 gRPC calls travel over the pipe.
 */
using System.IO.Pipes;
using System.Security.Principal;

namespace CALTANOR.RelayProxy.Agent.Supervisor;

public class NamedPipesConnectionFactory
{
    private readonly string _pipeName;

    public NamedPipesConnectionFactory(string pipeName)
    {
        _pipeName = pipeName;
    }
	public async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext _,
		CancellationToken cancellationToken = default)
	{
		// Anonymous impersonation means the pipe server cannot act with the client's identity.
		var clientStream = new NamedPipeClientStream(
			".", _pipeName, PipeDirection.InOut,
			PipeOptions.WriteThrough | PipeOptions.Asynchronous,
			TokenImpersonationLevel.Anonymous);

		try
		{
			await clientStream.ConnectAsync(cancellationToken)
				.ConfigureAwait(false);
			return clientStream;
		}
		catch
		{
			// The stream is released on any failure, including cancellation or the handler's
			// connect timeout, and the error is then rethrown.
			await clientStream.DisposeAsync();
			throw;
		}
	}
}
