/*
 * Declares COM interop types for DNS Service Discovery: an enum of error codes, an enum of option
 * bits, and a delegate for an operation-failed event. The TypeIdentifier attribute on each marks
 * it as an embedded interop type. The runtime then treats it as equivalent to a type with the same
 * scope identifier and name in another assembly.
 */
namespace Bonjour {
	
	using System;
	using System.Runtime.InteropServices;
	
	
	[
		Guid("3B0059E7-5297-4301-9AAB-1522F31EC8A7"), 
		TypeIdentifier("18fbed6d-f2b7-4ec8-a4a4-46282e635308", "Bonjour.DNSSDError")
	]
	public enum DNSSDError {
		
		/// <summary>
		/// Zero means success and each failure is negative, counting down from -65537. No member
		/// has -65546, so casting that value gives an unnamed enum value.
		/// </summary>
		kDNSSDError_NoError = 0,
		kDNSSDError_Unknown = -65537,
		kDNSSDError_NoSuchName = -65538,
		kDNSSDError_NoMemory = -65539,
		kDNSSDError_BadParam = -65540,
		kDNSSDError_BadReference = -65541,
		kDNSSDError_BadState = -65542,
		kDNSSDError_BadFlags = -65543,
		kDNSSDError_Unsupported = -65544,
		kDNSSDError_NotInitialized = -65545,
		kDNSSDError_AlreadyRegistered = -65547,
		kDNSSDError_NameConflict = -65548,
		kDNSSDError_Invalid = -65549,
		kDNSSDError_Firewall = -65550,
		kDNSSDError_Incompatible = -65551,
		kDNSSDError_BadInterfaceIndex = -65552,
		kDNSSDError_Refused = -65553,
		kDNSSDError_NoSuchRecord = -65554,
		kDNSSDError_NoAuth = -65555,
		kDNSSDError_NoSuchKey = -65556,
		kDNSSDError_NATTraversal = -65557,
		kDNSSDError_DoubleNAT = -65558,
		kDNSSDError_BadTime = -65559,
		kDNSSDError_BadSig = -65560,
		kDNSSDError_BadKey = -65561,
		kDNSSDError_Transient = -65562,
		kDNSSDError_ServiceNotRunning = -65563,
		kDNSSDError_NATPortMappingUnsupported = -65564,
		kDNSSDError_NATPortMappingDisabled = -65565,
		kDNSSDError_NoRouter = -65566,
		kDNSSDError_PollingMode = -65567,
	}
	
	
	[
		Guid("4085DD59-D0E1-4EFE-B6EE-DDBF7631B9C0"), 
		TypeIdentifier("18fbed6d-f2b7-4ec8-a4a4-46282e635308", "Bonjour.DNSSDFlags")
	]
	public enum DNSSDFlags {
		
		/// <summary>
		/// Each member is a single distinct bit, so options combine with bitwise OR. For example,
		/// kDNSSDFlagsShared | kDNSSDFlagsForce gives 0x10 | 0x800 = 0x810.
		/// </summary>
		kDNSSDFlagsMoreComing = 0x00000001,
		kDNSSDFlagsDefault = 0x00000004,
		kDNSSDFlagsNoAutoRename = 0x00000008,
		kDNSSDFlagsShared = 0x00000010,
		kDNSSDFlagsUnique = 0x00000020,
		kDNSSDFlagsBrowseDomains = 0x00000040,
		kDNSSDFlagsRegistrationDomains = 0x00000080,
		kDNSSDFlagsLongLivedQuery = 0x00000100,
		kDNSSDFlagsAllowRemoteQuery = 0x00000200,
		kDNSSDFlagsForceMulticast = 0x00000400,
		kDNSSDFlagsForce = 0x00000800,
		kDNSSDFlagsReturnIntermediates = 0x00001000,
		kDNSSDFlagsNonBrowsable = 0x00002000,
	}
	
	/// <summary>
	/// The failing service is marshalled as a COM interface, and the error arrives as a DNSSDError
	/// code.
	/// </summary>
	[TypeIdentifier("18fbed6d-f2b7-4ec8-a4a4-46282e635308", "Bonjour._IDNSSDEvents_OperationFailedEventHandler")]
	public delegate void _IDNSSDEvents_OperationFailedEventHandler([In, MarshalAs(UnmanagedType.Interface)] DNSSDService service, [In] DNSSDError error);
	
}
