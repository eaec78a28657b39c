// Stand-in for the native calls under SMBonjour: the C runtime's calloc/free and the DNS-SD API of
// dnssd.dll (register, update and remove records, deallocate). Registrations go to the in-memory
// mDNSResponder stand-in (MDNSResponder.cs), where the Mac stand-in browses them; nothing is sent
// on the network.
using System.Net;
using System.Runtime.InteropServices;

namespace SMBonjour;

/// <summary>The opaque DNS-SD service reference.</summary>
public struct _DNSServiceRef_t
{
}

/// <summary>The opaque DNS-SD record reference.</summary>
public struct _DNSRecordRef_t
{
}

public static unsafe class NativeMethods
{
    public const int kDNSServiceErr_NoError = 0;
    public const int kDNSServiceErr_BadParam = -65540;
    public const int kDNSServiceErr_BadReference = -65541;
    public const int kDNSServiceErr_ServiceNotRunning = -65563;

    public static void* calloc(uint count, uint size)
    {
        return NativeMemory.AllocZeroed(count, size);
    }

    public static void free(void* memory)
    {
        NativeMemory.Free(memory);
    }

    /// <summary>
    /// Registers a service; on success *sdRef holds its reference. The port is in network byte order,
    /// the TXT record in DNS-SD form (length-prefixed "key=value" strings).
    /// </summary>
    public static int DNSServiceRegister(_DNSServiceRef_t** sdRef, uint flags, uint interfaceIndex, string name,
                                         string regtype, string domain, string host, ushort port, ushort txtLen,
                                         byte* txtRecord)
    {
        if (sdRef == null || string.IsNullOrEmpty(regtype))
            return kDNSServiceErr_BadParam;

        var service = new DnsSdService(name ?? Environment.MachineName, regtype, domain ?? "local.",
                                       (ushort)IPAddress.NetworkToHostOrder((short)port),
                                       new ReadOnlySpan<byte>(txtRecord, txtLen).ToArray());
        int reference = MDNSResponder.Register(service);
        if (reference == 0)
            return kDNSServiceErr_ServiceNotRunning;

        *sdRef = (_DNSServiceRef_t*)reference;
        return kDNSServiceErr_NoError;
    }

    /// <summary>A null record reference (0) names the service's primary TXT record.</summary>
    public static int DNSServiceUpdateRecord(int sdRef, int recRef, uint flags, ushort rdlen, byte* rdata, uint ttl)
    {
        if (recRef != 0)
            return kDNSServiceErr_BadReference;

        return MDNSResponder.UpdateTxtRecord(sdRef, new ReadOnlySpan<byte>(rdata, rdlen).ToArray())
            ? kDNSServiceErr_NoError
            : kDNSServiceErr_BadReference;
    }

    /// <summary>Only records added to a service can be removed; its primary TXT record (0) cannot.</summary>
    public static int DNSServiceRemoveRecord(int sdRef, int recRef, uint flags)
    {
        return recRef == 0 ? kDNSServiceErr_BadParam : kDNSServiceErr_BadReference;
    }

    public static void DNSServiceRefDeallocate(int sdRef)
    {
        MDNSResponder.Unregister(sdRef);
    }
}
