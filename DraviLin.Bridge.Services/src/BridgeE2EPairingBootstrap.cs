namespace DraviLin.Bridge.Services;

/// <summary>The one-time pairing an isolated E2E Bridge runs at its start.</summary>
internal sealed record BridgeE2EPairingBootstrap(string PairingCode, string ApiUrl);
