/*
 * Builds a MachineSnapshot on each Sample call, mixing values read fresh every time with cached
 * ones. CPU, memory and volumes are read on every call. Host name, domain and OS data come from
 * ReadStatic at most once per five minutes. The adapter list is reread after ten seconds, or
 * sooner when a NetworkChange event sets a flag. CPU load is the difference between the current
 * and previous GetSystemTimes counters, so it depends on the previous call. Readers run through
 * Safe, which logs a failure and returns a fallback; Dispose removes the event handlers the
 * constructor adds.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using DeskInfo.Contracts.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DeskInfo.Core.Sampling;

/// <summary>
/// Live machine data: load, memory, volumes and adapters. OS version, host name and domain hardly change, so these are re-read only after their interval has elapsed; adapters on a network change or after their interval.
/// </summary>
public sealed class SystemSampler : IDisposable  {

  /// <summary>
  /// Registry path under HKLM that ReadOs opens.
  /// </summary>
  private const string RegistryCurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

  private static readonly TimeSpan NetworkInterval = TimeSpan.FromSeconds(10);
  private static readonly TimeSpan StaticInterval  = TimeSpan.FromMinutes(5);

  private readonly ILogger _log;

  // CPU load is a delta between reads, so the counters of the last read are kept.
  private ulong _lastIdle;
  private ulong _lastKernel;
  private ulong _lastUser;
  private bool  _haveCpuBase;
  private double _lastCpu;

  // Network changes rarely: we only re-read the list when an address changes or once per re-read interval.
  private List<AdapterInfo> _adapters = new();
  private DateTime          _adaptersAt = DateTime.MinValue;
  /// <summary>
  /// Starts true so the first Sample reads adapters. It is written by the event handler and read by
  /// Sample, hence volatile.
  /// </summary>
  private volatile bool     _networkChanged = true;

  // OS data does hardly change: re-read less often.
  private string _hostName   = string.Empty;
  private string _domain     = string.Empty;
  private string _osName     = string.Empty;
  private string _osVersion  = string.Empty;
  private string _osBuild    = string.Empty;
  /// <summary>
  /// MinValue makes the interval check pass on the first Sample.
  /// </summary>
  private DateTime _staticAt = DateTime.MinValue;

  public SystemSampler(ILogger<SystemSampler> log) {
    _log = log;
    // These are static events, so they hold a reference to this instance until Dispose removes the
    // handlers.
    NetworkChange.NetworkAddressChanged     += OnNetworkChanged;
    NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
  }

  public void Dispose() {
    NetworkChange.NetworkAddressChanged      -= OnNetworkChanged;
    NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
  }

  private void OnNetworkChanged(object sender, EventArgs e) {
    _networkChanged = true;
  }

  public MachineSnapshot Sample() {
    var now = DateTime.UtcNow;
    if ( now - _staticAt >= StaticInterval ) {
      ReadStatic(now);
    }
    if ( _networkChanged || now - _adaptersAt >= NetworkInterval ) {
      // The flag is cleared before reading, so a change that arrives during ReadAdapters sets it
      // again and causes another read on the next call.
      _networkChanged = false;
      // If the read fails, the previous list is kept and its time is still updated.
      _adapters = Safe(ReadAdapters, _adapters, "network adapters");
      _adaptersAt = now;
    }

    // TickCount64 is milliseconds since system start. For example, 90061000 gives UptimeSeconds
    // 90061 and a boot time 25 h 1 min 1 s before now.
    var ticks = Environment.TickCount64;
    var snapshot = new MachineSnapshot {
      TimestampUtc      = now,
      HostName          = _hostName,
      Domain            = _domain,
      OsName            = _osName,
      OsDisplayVersion  = _osVersion,
      OsBuild           = _osBuild,
      UptimeSeconds     = ticks / 1000,
      LastBootUtc       = now - TimeSpan.FromMilliseconds(ticks),
      CpuPercent        = ReadCpu(),
      Volumes           = Safe(ReadVolumes, new List<VolumeInfo>(), "volumes"),
      Adapters          = _adapters,
    };
    // Memory fields are set after construction; if GlobalMemoryStatusEx fails they keep their
    // defaults.
    ReadMemory(snapshot);
    return snapshot;
  }

  /// <summary>A failing reader must not take down the others: report it, keep the last good value.</summary>
  private T Safe<T>(Func<T> read, T fallback, string what) {
    try {
      return read();
    } catch (Exception exc) when ( exc is not OutOfMemoryException ) {
      _log.LogWarning(exc, "Reading {What} failed.", what);
      return fallback;
    }
  }

  private double ReadCpu() {
    // On failure the previous percentage is returned and the baseline is left unchanged.
    if ( NativeMethods.GetSystemTimes(out var idle, out var kernel, out var user) == false ) {
      return _lastCpu;
    }
    var idleValue   = idle.Value;
    var kernelValue = kernel.Value;
    var userValue   = user.Value;

    // The first successful call only stores the baseline and returns the initial 0.
    if ( _haveCpuBase ) {
      // Kernel time as reported includes idle time, so busy is kernel plus user minus idle.
      // Example: kernel +600, user +400, idle +500 gives total 1000, busy 500, 50%.
      var total = kernelValue - _lastKernel + (userValue - _lastUser);
      var busy  = total - (idleValue - _lastIdle);
      // A zero total means no time has passed; the last value is kept and the division by zero is
      // avoided.
      if ( total > 0 ) {
        _lastCpu = Math.Clamp(100.0 * busy / total, 0, 100);
      }
    }
    _lastIdle   = idleValue;
    _lastKernel = kernelValue;
    _lastUser   = userValue;
    _haveCpuBase = true;
    return _lastCpu;
  }

  private static void ReadMemory(MachineSnapshot snapshot) {
    var status = new NativeMethods.MEMORYSTATUSEX() {
      dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>()
    };
    if ( NativeMethods.GlobalMemoryStatusEx(ref status) ) {
      snapshot.RamTotalBytes = (long)status.ullTotalPhys;
      // Used memory is total physical memory minus available physical memory.
      snapshot.RamUsedBytes  = (long)(status.ullTotalPhys - status.ullAvailPhys);
    }
  }

  private static List<VolumeInfo> ReadVolumes() {
    var list = new List<VolumeInfo>();
    foreach ( var drive in DriveInfo.GetDrives() ) {
      // Only fixed drives are listed; removable, network and optical drives are skipped.
      if ( drive.DriveType != DriveType.Fixed ) {
        continue;
      }
      try {
        // IsReady and the size properties can throw for a drive that vanishes; zero-size volumes
        // are skipped.
        if ( drive.IsReady == false || drive.TotalSize <= 0 ) {
          continue;
        }
        list.Add(new VolumeInfo {
          Name       = drive.Name,
          Label      = drive.VolumeLabel,
          TotalBytes = drive.TotalSize,
          FreeBytes  = drive.TotalFreeSpace,
        });
      } catch (Exception exc) when ( exc is IOException or UnauthorizedAccessException ) {
        // The volume could not be read: skip it.
      }
    }
    return list;
  }

  /// <summary>Active adapters with their addresses, gateways and DNS servers; adapters with a gateway come first.</summary>
  private static List<AdapterInfo> ReadAdapters() {
    var list = new List<AdapterInfo>();
    foreach ( var nic in NetworkInterface.GetAllNetworkInterfaces() ) {
      if ( nic.OperationalStatus != OperationalStatus.Up ) {
        continue;
      }
      if ( nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel ) {
        continue;
      }

      IPInterfaceProperties properties;
      try {
        properties = nic.GetIPProperties();
      } catch (NetworkInformationException) {
        continue; // The interface has just vanished
      }

      var adapter = new AdapterInfo {
        Name        = nic.Name,
        Description = nic.Description,
        Mac         = FormatMac(nic.GetPhysicalAddress()),
      };

      foreach ( var unicast in properties.UnicastAddresses ) {
        var address = unicast.Address;
        if ( address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ) {
          // Self-assigned 169.254.x.x addresses are left out.
          if ( IsApipa(address) == false ) {
            adapter.IPv4.Add(address.ToString());
          }
        } else if ( address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    && address.IsIPv6LinkLocal == false
                    && address.IsIPv6Teredo == false ) {
          adapter.IPv6.Add(StripScope(address));
        }
      }
      // An adapter left with no usable address, for example one with only APIPA or link-local
      // addresses, is dropped entirely.
      if ( adapter.IPv4.Count == 0 && adapter.IPv6.Count == 0 ) {
        continue;
      }

      foreach ( var gateway in properties.GatewayAddresses ) {
        if ( gateway.Address is null
             || gateway.Address.Equals(IPAddress.Any)
             || gateway.Address.Equals(IPAddress.IPv6Any)
             || (gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && gateway.Address.IsIPv6LinkLocal) ) {
          continue;
        }
        adapter.Gateways.Add(gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
          ? StripScope(gateway.Address)
          : gateway.Address.ToString());
      }
      foreach ( var dns in properties.DnsAddresses ) {
        if ( dns.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && (dns.IsIPv6SiteLocal || dns.IsIPv6LinkLocal) ) {
          continue; // site-local or link-local addresses
        }
        adapter.Dns.Add(dns.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
          ? StripScope(dns)
          : dns.ToString());
      }

      list.Add(adapter);
    }
    // Adapters with a gateway sort first, then by name, ignoring case. So "Wi-Fi" with a gateway
    // comes before "Ethernet" without one.
    return list.OrderBy(a => a.Gateways.Count > 0 ? 0 : 1).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
  }

  private static bool IsApipa(IPAddress ip) {
    var b = ip.GetAddressBytes();
    return b[0] == 169 && b[1] == 254;
  }

  private static string StripScope(IPAddress ip) {
    var text  = ip.ToString();
    // IPv6 text may carry a zone suffix, for example "fe80::1%12", which becomes "fe80::1".
    var scope = text.IndexOf('%');
    return scope < 0 ? text : text.Substring(0, scope);
  }

  private static string FormatMac(PhysicalAddress mac) {
    var bytes = mac.GetAddressBytes();
    // An empty address gives an empty string. Otherwise bytes are joined as uppercase hex pairs,
    // for example "0A-1B-2C-3D-4E-5F".
    return bytes.Length == 0
      ? string.Empty
      : string.Join("-", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
  }

  private void ReadStatic(DateTime now) {
    // The time is stored before reading, so a failing read is retried only after the next
    // interval.
    _staticAt = now;
    _hostName = Safe(() => Environment.MachineName, _hostName, "host name");
    _domain   = Safe(() => IPGlobalProperties.GetIPGlobalProperties().DomainName, _domain, "domain");
    // ReadOs writes the fields itself; Safe only logs an exception, and fields already written
    // keep their values.
    Safe(() => {
      ReadOs();
      return true;
    }, false, "OS version");
  }

  /// <summary>Windows version from the registry. ProductName still says "Windows 10" on build 22000 and up (Windows 11), so it is corrected here.</summary>
  private void ReadOs() {
    // If the key is missing, all three OS fields keep their previous values.
    using var key = Registry.LocalMachine.OpenSubKey(RegistryCurrentVersion);
    if ( key is null ) {
      return;
    }
    var name    = key.GetValue("ProductName") as string ?? "Windows";
    // DisplayVersion is used when present, otherwise ReleaseId, otherwise empty.
    var version = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string ?? string.Empty;
    var build   = key.GetValue("CurrentBuildNumber") as string ?? key.GetValue("CurrentBuild") as string ?? string.Empty;
    // UBR is stored as a DWORD and read as int. Build "22631" with UBR 3296 becomes OsBuild
    // "22631.3296".
    var ubr     = key.GetValue("UBR") is int r ? r.ToString(CultureInfo.InvariantCulture) : null;

    // Server editions keep their ProductName unchanged. A build that does not parse as a number
    // also skips the rename.
    if ( name.Contains("Server", StringComparison.OrdinalIgnoreCase) == false
         && int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
         && number >= 22000 ) {
      name = name.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
    }

    _osName    = name;
    _osVersion = version;
    _osBuild   = ubr is null ? build : build + "." + ubr;
  }
}
