namespace DeskInfo.Updater;

/// <summary>The update server answered with something that breaks the protocol: a missing field, an unknown or revoked key, a malformed signature.</summary>
public sealed class UpdaterProtocolException : Exception
{
    public UpdaterProtocolException(string message) : base(message)
    {
    }

    public UpdaterProtocolException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>A downloaded artifact does not have the size or SHA-256 the manifest names.</summary>
public sealed class IntegrityException(string message) : Exception(message);

/// <summary>The manifest's Ed25519 signature does not verify against the server's key.</summary>
public sealed class SignatureException(string message) : Exception(message);
