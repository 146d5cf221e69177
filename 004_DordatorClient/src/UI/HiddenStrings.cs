// Stands in for hidden string tables of the views: each member returns its own name (SB.A returns the
// key it is given, undecoded). It recovers no text.
namespace Dordator.Client.UI;

internal static class RulesSelector
{
    internal const string Accent = nameof(Accent);
    internal const string acW = nameof(acW);
    internal const string acX = nameof(acX);
    internal const string af = nameof(af);
    internal const string ah = nameof(ah);
    internal const string atHG = nameof(atHG);
    internal const string atHH = nameof(atHH);
    internal const string atHI = nameof(atHI);
    internal const string atHJ = nameof(atHJ);
    internal const string atHK = nameof(atHK);
    internal const string atHL = nameof(atHL);
    internal const string atHM = nameof(atHM);
    internal const string atHN = nameof(atHN);
    internal const string atHO = nameof(atHO);
    internal const string atHP = nameof(atHP);
    internal const string atHQ = nameof(atHQ);
    internal const string atHR = nameof(atHR);
    internal const string atHS = nameof(atHS);
    internal const string atHT = nameof(atHT);
    internal const string atHU = nameof(atHU);
    internal const string atHV = nameof(atHV);
    internal const string atHW = nameof(atHW);
    internal const string atHX = nameof(atHX);
    internal const string atHY = nameof(atHY);
    internal const string atHZ = nameof(atHZ);
    internal const string bg = nameof(bg);
    internal const string bg_4 = nameof(bg_4);
    internal const string cancel = nameof(cancel);
    internal const string chainsEmpty = nameof(chainsEmpty);
    internal const string chainsNeedsDisconnect = nameof(chainsNeedsDisconnect);
    internal const string default_ = nameof(default_);
    internal const string dividerAlt_12 = nameof(dividerAlt_12);
    internal const string g = nameof(g);
    internal const string h = nameof(h);
    internal const string k = nameof(k);
    internal const string msg = nameof(msg);
    internal const string newProxy = nameof(newProxy);
    internal const string patched = nameof(patched);
    internal const string save = nameof(save);
}

internal static partial class Strings
{
    internal const string f = nameof(f);
}

internal static class SB
{
    internal static string A(string key, int table) => key;
}

internal static class Constants
{
    /// <summary>The earlier client settings file in the preferences folder (no file here names it; the plain name .40 implies).</summary>
    internal const string LegacyClientSettingsFile = "settings.json";
    internal static class Strings
    {
        internal const string aC = nameof(aC);
        internal const string aTX = nameof(aTX);
        internal const string aTx = nameof(aTx);
        internal const string au = nameof(au);
        internal const string bB = nameof(bB);
        internal const string eR = nameof(eR);
        internal const string fG = nameof(fG);
        internal const string jA = nameof(jA);
        internal const string jB = nameof(jB);
        internal const string jC = nameof(jC);
        internal const string jD = nameof(jD);
        internal const string jE = nameof(jE);
        internal const string jH = nameof(jH);
        internal const string jW = nameof(jW);
        internal const string jX = nameof(jX);
        internal const string jY = nameof(jY);
        internal const string jZ = nameof(jZ);
        internal const string ja = nameof(ja);
        internal const string jb = nameof(jb);
        internal const string jc = nameof(jc);
        internal const string jd = nameof(jd);
        internal const string jv = nameof(jv);
        internal const string jw = nameof(jw);
        internal const string jx = nameof(jx);
        internal const string jy = nameof(jy);
        internal const string jz = nameof(jz);
        internal const string x = nameof(x);
    }
}
