using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Radiance
{
    /// <summary>
    /// Radiance input assets: the Reinhart source expression and the sky-glow sources.
    /// </summary>
    public static class RadianceAssets
    {
        /// <summary>Reinhart sky-direction expression, written out as reinsrc.cal.</summary>
        public const string ReinhartSourceCal =
@"{ Compute Reinhart sky directions from bin number }
DEGREE : PI/180;
x1 = .5; x2 = .5;
alpha : 90/(MF*7 + .5);
tnaz(r) : select(r, 30, 30, 24, 24, 18, 12, 6);
rnaz(r) : if(r-(7*MF-.5), 1, MF*tnaz(floor((r+.5)/MF) + 1));
raccum(r) : if(r-.5, rnaz(r-1) + raccum(r-1), 0);
RowMax : 7*MF + 1;
Rmax : raccum(RowMax);
Rfindrow(r, rem) : if(rem-rnaz(r)-.5, Rfindrow(r+1, rem-rnaz(r)), r);
Rrow = if(Rbin-(Rmax-.5), RowMax-1, Rfindrow(0, Rbin));
Rcol = Rbin - raccum(Rrow) - 1;
Razi_width = 2*PI / rnaz(Rrow);
RAH : alpha*DEGREE;
Razi = if(Rbin-.5, (Rcol + x2 - .5)*Razi_width, 2*PI*x2);
Ralt = if(Rbin-.5, (Rrow + x1)*RAH, asin(-x1));
Romega = if(.5-Rbin, 2*PI, if(Rmax-.5-Rbin,
    Razi_width*(sin(RAH*(Rrow+1)) - sin(RAH*Rrow)),
    2*PI*(1 - cos(RAH/2)) ) );
cos_ralt = cos(Ralt);
Dx = sin(Razi)*cos_ralt;
Dy = cos(Razi)*cos_ralt;
Dz = sin(Ralt);
";

        /// <summary>
        /// Ground-glow and sky-glow sources for rfluxmtx; the sky uses the given subdivision.
        /// </summary>
        public static string SkyGlow(string subdivision) =>
$@"
#@rfluxmtx u=+Y h=u
void glow groundglow
0
0
4 1 1 1 0

groundglow source ground
0
0
4 0 0 -1 180

#@rfluxmtx u=+Y h={subdivision}
void glow skyglow
0
0
4 1 1 1 0

skyglow source skydome
0
0
4 0 0 1 180
";

        /// <summary>
        /// The file is overwritten on every call, so the subdivision always matches the current
        /// run.
        /// </summary>
        public static void WriteSkyGlow(string path, string subdivision) =>
            File.WriteAllText(path, SkyGlow(subdivision));

        /// <summary>
        /// Returns the library's reinsrc.cal when present; otherwise writes the bundled
        /// expression into the fallback directory (once) and returns that path.
        /// </summary>
        public static string EnsureReinhartSourceCal(string radianceLibDir, string fallbackDir)
        {
            // The Radiance library's own file is used first, and the bundled copy is only a
            // fallback.
            string libCal = Path.Combine(radianceLibDir, "reinsrc.cal");
            if (File.Exists(libCal)) return libCal;
            Directory.CreateDirectory(fallbackDir);
            string fb = Path.Combine(fallbackDir, "reinsrc.cal");
            // An existing fallback file is kept as is and never overwritten, so edits to the
            // bundled text reach only new directories.
            if (!File.Exists(fb)) File.WriteAllText(fb, ReinhartSourceCal);
            return fb;
        }
    }
}
