// Stands in for hidden string tables: each member returns its own name. It recovers no text.
namespace Dordator.Client.Runtime;

internal static class Tokens
{
    internal const string T1011 = nameof(T1011);
    internal const string T1012 = nameof(T1012);
    internal const string T1013 = nameof(T1013);
    internal const string T1014 = nameof(T1014);
    internal const string T1015 = nameof(T1015);
    internal const string T1016 = nameof(T1016);
    internal const string T1017 = nameof(T1017);
    internal const string T1018 = nameof(T1018);
    internal const string T1020 = nameof(T1020);
    internal const string T1021 = nameof(T1021);
    internal const string T1022 = nameof(T1022);
    internal const string T1024 = nameof(T1024);
    internal const string T1025 = nameof(T1025);
    internal const string T1026 = nameof(T1026);
    internal const string T1027 = nameof(T1027);
    internal const string T1028 = nameof(T1028);
    internal const string T1029 = nameof(T1029);
    internal const string T1030 = nameof(T1030);
    internal const string T1031 = nameof(T1031);
    internal const string T1032 = nameof(T1032);
    internal const string T1033 = nameof(T1033);
    internal const string T1035 = nameof(T1035);
    internal const string T1036 = nameof(T1036);
    internal const string T1037 = nameof(T1037);
    internal const string T1038 = nameof(T1038);
    internal const string T1039 = nameof(T1039);
    internal const string T1040 = nameof(T1040);
    internal const string T1041 = nameof(T1041);
    internal const string T1042 = nameof(T1042);
    internal const string T1043 = nameof(T1043);
    internal const string T1044 = nameof(T1044);
    internal const string T1045 = nameof(T1045);
    internal const string T1046 = nameof(T1046);
    internal const string T1047 = nameof(T1047);
    internal const string T1048 = nameof(T1048);
    internal const string T1049 = nameof(T1049);
    internal const string T1050 = nameof(T1050);
    internal const string T1051 = nameof(T1051);
    internal const string T1052 = nameof(T1052);
    internal const string T1053 = nameof(T1053);
    internal const string T1054 = nameof(T1054);
    internal const string T1055 = nameof(T1055);
    internal const string T1056 = nameof(T1056);
    internal const string T1057 = nameof(T1057);
    internal const string T1058 = nameof(T1058);
    internal const string T1059 = nameof(T1059);
    internal const string T1060 = nameof(T1060);
    internal const string T1061 = nameof(T1061);
}

internal static class JsonFields
{
    internal const string Ac = nameof(Ac);
    internal const string Ad = nameof(Ad);
    internal const string Af = nameof(Af);
    internal const string Ai = nameof(Ai);
    internal const string Balancer = nameof(Balancer);
    internal const string D = nameof(D);
    internal const string I = nameof(I);
    internal const string L = nameof(L);
    internal const string Ma = nameof(Ma);
    internal const string N = nameof(N);
    internal const string O = nameof(O);
    internal const string Rh = nameof(Rh);
    internal const string Sg = nameof(Sg);
    internal const string Sh = nameof(Sh);
    internal const string Ta = nameof(Ta);
    internal const string Type = nameof(Type);
    internal const string U = nameof(U);
    internal const string Vj = nameof(Vj);
    internal const string Xc = nameof(Xc);
    internal const string Yk = nameof(Yk);
    internal const string Z = nameof(Z);
}

internal static class JsonGeneratorFields
{
    internal const string Ah = nameof(Ah);
    internal const string Aj = nameof(Aj);
    internal const string Ck = nameof(Ck);
    internal const string Lm = nameof(Lm);
    internal const string O = nameof(O);
    internal const string U = nameof(U);
    internal const string Uh = nameof(Uh);
    internal const string Vc = nameof(Vc);
    internal const string Wf = nameof(Wf);
    internal const string Yc = nameof(Yc);
    internal const string Zh = nameof(Zh);
}

internal static class JnsMVzEEaJWWTiIMTI
{
    internal static string odbWfnHhgLCdoS9ewMYN() => nameof(odbWfnHhgLCdoS9ewMYN);
    internal static string odbjeVFCsEKcC4arE0Gi() => nameof(odbjeVFCsEKcC4arE0Gi);
}
