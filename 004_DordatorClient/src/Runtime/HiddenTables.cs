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

/// <summary>Keys, formats and messages of the profile file resources and stored transforms (hidden).</summary>
internal static class LifecycleBoundary
{
    internal const string L06 = nameof(L06);
    internal const string L07 = nameof(L07);
    internal const string L08 = nameof(L08);
    internal const string L09 = nameof(L09);
    internal const string L10 = nameof(L10);
    internal const string L11 = nameof(L11);
    internal const string L12 = nameof(L12);
    internal const string L13 = nameof(L13);
    internal static readonly string[] L14 = [nameof(L14)];
    internal const string L15 = nameof(L15);
    internal const string L16 = nameof(L16);
    internal const string L17 = nameof(L17);
    internal const string L18 = nameof(L18);
    internal const string L19 = nameof(L19);
    internal const string L20 = nameof(L20);
    internal const string L21 = nameof(L21);
    internal const string L22 = nameof(L22);
    internal const string L23 = nameof(L23);
    internal const string L24 = nameof(L24);
    internal const string L25 = nameof(L25);
    internal const string L26 = nameof(L26);
    internal const string L27 = nameof(L27);
    internal const string L28 = nameof(L28);
    internal const string L29 = nameof(L29);
    internal const string L30 = nameof(L30);
    internal const string L31 = nameof(L31);
    internal const string L32 = nameof(L32);
    internal const string L33 = nameof(L33);
    internal const string L34 = nameof(L34);
    internal const string L35 = nameof(L35);
    internal const string L36 = nameof(L36);
    internal const string L37 = nameof(L37);
    internal const string L38 = nameof(L38);
    internal const string L39 = nameof(L39);
    internal const string L40 = nameof(L40);
    internal const string L72 = nameof(L72);
    internal const string L73 = nameof(L73);
    internal const string L74 = nameof(L74);
    internal const string L75 = nameof(L75);
    internal const string L76 = nameof(L76);
    internal const string L77 = nameof(L77);
    internal const string L78 = nameof(L78);
    internal const string L79 = nameof(L79);
    internal const string L80 = nameof(L80);
    internal const string L81 = nameof(L81);
    internal const string L82 = nameof(L82);
    internal const string L83 = nameof(L83);
    internal const string L84 = nameof(L84);
    internal const string L85 = nameof(L85);
    internal const string L86 = nameof(L86);
    internal const string L87 = nameof(L87);
    internal const string L88 = nameof(L88);
    internal const string L89 = nameof(L89);
    internal const string L90 = nameof(L90);
    internal const string L91 = nameof(L91);
    internal const string L92 = nameof(L92);
    internal const string L93 = nameof(L93);
    internal const string L94 = nameof(L94);
    internal const string L95 = nameof(L95);
    internal const string L96 = nameof(L96);
    internal const string L97 = nameof(L97);
    internal const string L98 = nameof(L98);
    internal const string L99 = nameof(L99);
    internal const string L100 = nameof(L100);
    internal const string L101 = nameof(L101);
    internal const string L102 = nameof(L102);
    internal const string L103 = nameof(L103);
    internal const string L104 = nameof(L104);
    internal const string L105 = nameof(L105);
    internal const string L106 = nameof(L106);
    internal const string L107 = nameof(L107);
    internal const string L108 = nameof(L108);
    internal const string L109 = nameof(L109);
    internal const string L110 = nameof(L110);
    internal const string L111 = nameof(L111);
    internal const string L112 = nameof(L112);
    internal const string L113 = nameof(L113);
    internal const string L114 = nameof(L114);
    internal const string L115 = nameof(L115);
    internal const string L116 = nameof(L116);
    internal const string L117 = nameof(L117);
    internal const string L118 = nameof(L118);
    internal const string L119 = nameof(L119);
    internal const string L120 = nameof(L120);
    internal const string L121 = nameof(L121);
    internal const string L122 = nameof(L122);
    internal const string L123 = nameof(L123);
    internal const string L124 = nameof(L124);
}
