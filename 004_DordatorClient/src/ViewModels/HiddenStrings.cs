// Stands in for a hidden string table of the view model: each member returns its own name. It
// recovers no text.
namespace Dordator.Client.ViewModels;

internal static class Resources
{
    internal const string auto_009_seum = nameof(auto_009_seum);
    internal const string auto_010_0e5v = nameof(auto_010_0e5v);
    internal const string auto_011_d4v3 = nameof(auto_011_d4v3);
    internal const string auto_012_n8_3 = nameof(auto_012_n8_3);
    internal const string auto_013_d = nameof(auto_013_d);
    internal const string auto_014__s_d8_bpg = nameof(auto_014__s_d8_bpg);
    internal const string auto_015_c382 = nameof(auto_015_c382);
    internal const string auto_016_3xma = nameof(auto_016_3xma);
    internal const string auto_017_5qe = nameof(auto_017_5qe);
}
