using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;
using static LayoutKeeper.Core.Interop.NativeMethods;

namespace LayoutKeeper.Core;

/// <summary>
/// The monitor identity the display stack reports: the monitor's device path, its
/// friendly name, and the EDID manufacturer and product code.
/// </summary>
internal sealed record MonitorIdentity(string? DevicePath, string? FriendlyName, string? EdidId);

/// <summary>
/// Maps each active display source's GDI device name to the identity of the monitor
/// behind it.
/// </summary>
internal static class DisplayConfig
{
    /// <summary>
    /// Paths whose source or target name cannot be read are skipped, so a monitor can be missing
    /// from the result.
    /// </summary>
    public static IReadOnlyDictionary<string, MonitorIdentity> GetIdentitiesByGdiName()
    {
        var result = new Dictionary<string, MonitorIdentity>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in QueryActivePaths())
        {
            // A copy, so the path can be read through the struct members.
            var source = path;

            var sourceName = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
            {
                header = Header<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(1 /* DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME */, source.sourceInfo.adapterId, source.sourceInfo.id),
            };
            if (NativeMethods.DisplayConfigGetDeviceInfo(ref sourceName) != 0)
            {
                continue; // no GDI name to key this path by
            }

            // The device path, friendly name and EDID the display stack knows for this target.
            var targetName = new DISPLAYCONFIG_TARGET_DEVICE_NAME
            {
                header = Header<DISPLAYCONFIG_TARGET_DEVICE_NAME>(2 /* DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME */, source.targetInfo.adapterId, source.targetInfo.id),
            };
            if (NativeMethods.DisplayConfigGetDeviceInfo(ref targetName) != 0)
            {
                continue;
            }
            // Without the valid flag the EDID fields carry nothing to show, so the identity gets
            // no EDID id.
            var edidId = (targetName.flags & 4) != 0 // DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS_EDID_IDS_VALID
                ? $"{targetName.edidManufactureId:X4}:{targetName.edidProductCodeId:X4}"
                : null;

            // Several paths can share one source, as with a cloned display; the first path's
            // monitor is kept for that GDI name.
            result.TryAdd(sourceName.viewGdiDeviceName, new MonitorIdentity(targetName.monitorDevicePath, targetName.monitorFriendlyDeviceName, edidId));
        }

        return result;
    }

    private static DISPLAYCONFIG_PATH_INFO[] QueryActivePaths()
    {
        // ERROR_INSUFFICIENT_BUFFER means the topology changed between the size query and the query itself.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Sizes are queried anew on every attempt, since a changed topology makes the earlier
            // counts stale.
            var err = NativeMethods.GetDisplayConfigBufferSizes(2 /* QDC_ONLY_ACTIVE_PATHS */, out var pathCount, out var modeCount);
            if (err != 0)
            {
                return [];
            }

            var paths = new DISPLAYCONFIG_PATH_INFO[(int)pathCount];
            var modes = new DISPLAYCONFIG_MODE_INFO[(int)modeCount];
            err = NativeMethods.QueryDisplayConfig(2, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
            if (err == 0)
            {
                // QueryDisplayConfig can report fewer paths than were allocated, so only the
                // filled ones are returned.
                return [.. paths.Take((int)pathCount)];
            }
            // Any other error gives up at once; three buffer errors in a row also end with an
            // empty list.
            if (err != 122 /* ERROR_INSUFFICIENT_BUFFER */)
            {
                return [];
            }
        }

        return [];
    }

    /// <summary>
    /// The size must match the struct being queried, or DisplayConfigGetDeviceInfo rejects the
    /// request.
    /// </summary>
    private static DISPLAYCONFIG_DEVICE_INFO_HEADER Header<T>(uint type, LUID adapterId, uint id) => new()
    {
        type = type,
        size = (uint)Marshal.SizeOf<T>(),
        adapterId = adapterId,
        id = id,
    };
}
