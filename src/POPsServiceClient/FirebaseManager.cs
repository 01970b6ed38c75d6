/*
 * Declares FirebaseManager as a class with no members.
 */
namespace POPsServiceClient
{
    public class FirebaseManager
    {
    }
}
