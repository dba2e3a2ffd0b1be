// Stand-in for the maker's Renlerio.Common.Diagnostics: the diagnostic log a NAV context is handed.
namespace Renlerio.Common.Diagnostics
{
    public sealed class DiagLog
    {
    }
}
