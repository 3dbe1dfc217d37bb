using System.Runtime.InteropServices;

namespace FT710Remote.Audio;

/// <summary>
/// Walks the Windows PnP device tree (Configuration Manager) from an endpoint's device ids up to
/// the root, so an FT-710 is recognised by its USB VID/PID even where the endpoint's own ids are
/// software-device ids.
/// </summary>
public static class PnpDeviceTree
{
    private const int CrSuccess = 0;
    private const uint HardwareIdProperty = 0x00000002; // CM_DRP_HARDWAREID
    private const int MaxDepth = 16;

    /// <summary>
    /// Follows each non-blank id in turn; an id that Windows does not know is skipped, and a
    /// node whose parent can't be read ends that walk.
    /// </summary>
    public static PnpDeviceAncestry Resolve(IEnumerable<string?> deviceIds)
    {
        string? parent = null, ft710 = null;
        int? depthFound = null;
        var ancestors = new List<string>();
        var hardwareIds = new List<string>();
        foreach (var id in deviceIds)
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            // "{1}.USB\…" is how some endpoint properties write a plain instance id.
            var instance = id.StartsWith("{1}.", StringComparison.Ordinal) ? id[4..] : id;
            if (CM_Locate_DevNodeW(out var node, instance, 0) != CrSuccess) continue;
            for (var depth = 0; depth < MaxDepth; depth++)
            {
                var nodeId = DeviceId(node);
                if (nodeId is null) break;
                if (depth == 1) parent ??= nodeId;
                if (!ancestors.Contains(nodeId, StringComparer.OrdinalIgnoreCase)) ancestors.Add(nodeId);
                var ids = HardwareIdsOf(node);
                hardwareIds.AddRange(ids);
                if (ft710 is null && ids.Append(nodeId).Any(AudioDeviceCatalog.IsFt710Hardware))
                {
                    ft710 = nodeId;
                    depthFound = depth;
                }
                if (CM_Get_Parent(out node, node, 0) != CrSuccess) break;
            }
        }
        return new PnpDeviceAncestry(parent, ft710, ancestors, depthFound, hardwareIds);
    }

    private static string? DeviceId(uint node)
    {
        var buffer = new char[1024];
        return CM_Get_Device_IDW(node, buffer, buffer.Length, 0) == CrSuccess
            ? new string(buffer, 0, Array.IndexOf(buffer, '\0'))
            : null;
    }

    private static string[] HardwareIdsOf(uint node)
    {
        uint length = 0;
        CM_Get_DevNode_Registry_PropertyW(node, HardwareIdProperty, out _, null, ref length, 0);
        if (length == 0) return [];
        var buffer = new byte[length];
        if (CM_Get_DevNode_Registry_PropertyW(node, HardwareIdProperty, out _, buffer, ref length, 0) != CrSuccess)
            return [];
        // A REG_MULTI_SZ: UTF-16 strings, each ended by a NUL, the list by another.
        return System.Text.Encoding.Unicode.GetString(buffer, 0, (int)length)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int bufferLength, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_Registry_PropertyW(uint devInst, uint property,
        out uint registryType, byte[]? buffer, ref uint length, uint flags);
}
