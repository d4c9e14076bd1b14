namespace DraviLin.Bridge.Services;

public sealed class LocalNodeConfiguration
{
    public bool Enabled { get; set; } = true;
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 17373;
    public string? NodeId { get; set; }
    public bool AllowLanAccess { get; set; }
    public bool AllowLanAccessPreferenceSet { get; set; }

    /// <summary>The branch LAN address the managed LAN gateway binds while its decision allows it.</summary>
    public string? LanAddress { get; set; }

    /// <summary>The managed LAN gateway's HTTPS port, named in the leader lease's endpoint.</summary>
    public int LanPort { get; set; } = 17443;

    /// <summary>
    /// Ağ katmanı tamamlanana kadar LAN erişimi fail-closed tutulur; varsayılan davranışta
    /// yalnızca yerel erişim açıktır.
    /// </summary>
    public bool EnsureDefaults()
    {
        var changed = false;
        // Any true AllowLanAccess is forced back to false, even one the user set, so after this
        // call LAN access is always off and the preference flag is always set.
        if (!AllowLanAccessPreferenceSet || AllowLanAccess)
        {
            AllowLanAccess = false;
            AllowLanAccessPreferenceSet = true;
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(Host))
        {
            Host = "127.0.0.1";
            changed = true;
        }
        // Port 0 yalnızca testte ephemeral listener için kabul edilir; üretimde sabit sınır korunur.
        if (Port is < 0 or > 65535)
        {
            // Port 0 passes this check and is kept as is.
            Port = 17373;
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(NodeId))
        {
            // The "N" format writes the GUID as 32 hex digits with no hyphens.
            NodeId = $"gcln_{Guid.NewGuid():N}";
            changed = true;
        }
        return changed;
    }
}
