// Stand-in for the DNSSDService interface of Apple's Bonjour COM library, which can't be had here.
// Bonjour.cs only names it in a delegate's signature, so it has no members.
namespace Bonjour {
	
	public interface DNSSDService {
	}
}
