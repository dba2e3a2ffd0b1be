/*
 * Names three authentication modes: anonymous, Windows, or explicit credentials.
 */
namespace Renlerio.Services.Publisher
{
    internal enum AuthenticationType
    {
        Anonymous, Windows, Explicit
    }
}
