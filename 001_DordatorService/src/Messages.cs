// Stands in for a hidden string table: each member returns its own name. It recovers no text.
namespace Dordator.Service;

internal static class Messages
{
    internal static string CD() => nameof(CD);
    internal static string ClassExexereadysu() => nameof(ClassExexereadysu);
    internal static string Cy() => nameof(Cy);
    internal static string DW() => nameof(DW);
    internal static string DX() => nameof(DX);
    internal static string Dv() => nameof(Dv);
    internal static string Dw() => nameof(Dw);
    internal static string ED() => nameof(ED);
    internal static string EH() => nameof(EH);
    internal static string Eh() => nameof(Eh);
    internal static string H() => nameof(H);
    internal static string I() => nameof(I);
    internal static string J() => nameof(J);
    internal static string K() => nameof(K);
    internal static string L() => nameof(L);
    internal static string M() => nameof(M);
    internal static string N() => nameof(N);
    internal static string O() => nameof(O);
    internal static string P() => nameof(P);
    internal static string Q() => nameof(Q);
    internal static string R() => nameof(R);
    internal static string S() => nameof(S);
    internal static string T() => nameof(T);
    internal static string Z() => nameof(Z);
    internal static string cB() => nameof(cB);
    internal static string cb() => nameof(cb);
    internal static string dC() => nameof(dC);
    internal static string dD() => nameof(dD);
    internal static string dQ() => nameof(dQ);
    internal static string dS() => nameof(dS);
    internal static string dU() => nameof(dU);
    internal static string dV() => nameof(dV);
    internal static string dd() => nameof(dd);
    internal static string dr() => nameof(dr);
    internal static string ds() => nameof(ds);
    internal static string dt() => nameof(dt);
    internal static string du() => nameof(du);
    internal static string dv() => nameof(dv);
    internal static string h() => nameof(h);
    internal static string i() => nameof(i);
    internal static string j() => nameof(j);
    internal static string k() => nameof(k);
    internal static string l() => nameof(l);
    internal static string m() => nameof(m);
    internal static string n() => nameof(n);
    internal static string o() => nameof(o);
    internal static string p() => nameof(p);
    internal static string q() => nameof(q);
    internal static string r() => nameof(r);
    internal static string s() => nameof(s);
}
