/*
 * Requests a switch run using the setup found at the given path.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlSwitchRunRequest(string SetupPath);
