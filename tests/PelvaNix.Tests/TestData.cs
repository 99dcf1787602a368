/*
 * Writes deterministic test recordings (no randomness beyond fixed-seed System.Random) for the
 * importers: a binary logger recording (.hex, ImportConti40 / LogFileMetadata / ValidateHexFile),
 * a GNSS receiver text log (.txt, ImportGPStxt) and a reference CSV (ImportReferenceCsv).
 *
 * The drive (same for every file with the same `seconds`): standstill for min(20 s, T/6), then
 * 2.0 m/s² up to 22.5 m/s (81 km/h), cruise with a left curve (60°, R 150 m, from 300 m) and a
 * right curve (90°, R 180 m, from 800 m) repeating every 1600 m, braking at 2.5 m/s² so that
 * the car stands again min(10 s, T/12) before the end. Start near 52.3921 N / 9.7105 E,
 * heading ENE. For T = 120 s: about 1.8 km, vmax 81 km/h.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PelvaNix.Tests
{
    internal static class TestData
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly DateTime DefaultStartUtc = new DateTime(2025, 6, 17, 6, 11, 47, DateTimeKind.Utc);
        private const ushort LoggerNumber = 0x2A07;
        private const double G = 9.80665, LsbPerG = 16384.0, LsbPerDps = 32768.0 / 500.0;
        private static readonly byte[] LoggerGnssId = { 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };   // → "B-1A2B3C4D5E"
        private static readonly byte[] ReceiverId = { 0x3E, 0x91, 0x07, 0xC4, 0x5B };     // → "B-3E9107C45B"

        // ------------------------------------------------------------------ drive model (100 Hz)
        private sealed class Drive
        {
            public const double Dt = 0.01, VMax = 22.5, AAcc = 2.0, ADec = 2.5;
            public const double Lat0 = 52.3921, Lon0 = 9.7105, MPerDegLat = 111320.0;
            public static readonly double MPerDegLon = 111320.0 * Math.Cos(Lat0 * Math.PI / 180.0);
            public readonly int N;
            public readonly double[] S, V, A, K, Psi, X, Y;

            public Drive(int seconds)
            {
                N = Math.Max(1, seconds) * 100 + 1;
                S = new double[N]; V = new double[N]; A = new double[N]; K = new double[N];
                Psi = new double[N]; X = new double[N]; Y = new double[N];
                double tStart = Math.Min(20.0, seconds / 6.0), tStop = seconds - Math.Min(10.0, seconds / 12.0);
                for (int i = 0; i < N; i++) {
                    double t = i * Dt;
                    V[i] = Math.Max(0.0, Math.Min(VMax, Math.Min(AAcc * (t - tStart), ADec * (tStop - t))));
                }
                Psi[0] = 20.0 * Math.PI / 180.0;   // ENU heading (0 = east, counter-clockwise)
                for (int i = 1; i < N; i++) {
                    double ds = 0.5 * (V[i - 1] + V[i]) * Dt;
                    S[i] = S[i - 1] + ds;
                    K[i] = Curvature(S[i]);
                    Psi[i] = Psi[i - 1] + Curvature(S[i - 1] + ds / 2) * ds;
                    double hm = 0.5 * (Psi[i - 1] + Psi[i]);
                    X[i] = X[i - 1] + ds * Math.Cos(hm);
                    Y[i] = Y[i - 1] + ds * Math.Sin(hm);
                }
                for (int i = 0; i < N; i++) A[i] = (V[Math.Min(i + 1, N - 1)] - V[Math.Max(i - 1, 0)]) / (2 * Dt);
            }

            private static double Curvature(double s)
            {
                double m = s % 1600.0;
                if (m >= 300.0 && m < 300.0 + 150.0 * Math.PI / 3.0) return 1.0 / 150.0;   // left, 60°
                if (m >= 800.0 && m < 800.0 + 180.0 * Math.PI / 2.0) return -1.0 / 180.0;  // right, 90°
                return 0.0;
            }

            public int Index(double t) => Math.Max(0, Math.Min(N - 1, (int)Math.Round(t / Dt)));
            public double Lat(int i, double northM = 0) => Lat0 + (Y[i] + northM) / MPerDegLat;
            public double Lon(int i, double eastM = 0) => Lon0 + (X[i] + eastM) / MPerDegLon;
            public double Course(int i) => ((90.0 - Psi[i] * 180.0 / Math.PI) % 360.0 + 360.0) % 360.0;
            public double ALat(int i) => V[i] * V[i] * K[i];          // m/s², + = left
            public double YawDps(int i) => V[i] * K[i] * 180.0 / Math.PI;
        }

        private static double Gauss(Random rng, double sigma) =>
            sigma * Math.Sqrt(-2.0 * Math.Log(1.0 - rng.NextDouble())) * Math.Cos(2.0 * Math.PI * rng.NextDouble());

        /// <summary>Gauss-Markov position drift (metres), as the Python samples use.</summary>
        private static double Drift(Random rng, ref double x, double sigma, double tau, double dt)
        {
            double a = Math.Exp(-dt / tau);
            return x = a * x + Math.Sqrt(1 - a * a) * Gauss(rng, sigma);
        }

        // ------------------------------------------------------------------ NMEA helpers
        private static string F(string format, params object[] args) => string.Format(Inv, format, args);

        private static string Nmea(string body)
        {
            int c = 0;
            foreach (char ch in body) c ^= ch;
            return "$" + body + "*" + c.ToString("X2", Inv);
        }

        /// <summary>ddmm.mmmmm (2 degree digits) or dddmm.mmmmm (3); minutes always &lt; 60.</summary>
        private static string Coord(double value, int degreeDigits)
        {
            long u = (long)Math.Round(Math.Abs(value) * 60.0 * 100000.0);
            return (u / 6000000).ToString(new string('0', degreeDigits), Inv) + ((u % 6000000) / 100000.0).ToString("00.00000", Inv);
        }

        private static string Tod(DateTime utc) => utc.ToString("HHmmss.ff", Inv);

        /// <summary>u-blox $PUBX,00 with exactly 21 fields; SOG km/h with three decimals.</summary>
        private static string Pubx(DateTime utc, double lat, double lon, double alt, double kmh, double course, int sats, double hacc, double hdop)
        {
            if (sats < 0)
                return Nmea("PUBX,00," + Tod(utc) + ",0000.00000,N,00000.00000,E,0.000,NF,5303302,3750001,0.000,0.00,0.000,,99.99,99.99,99.99,0,0,0");
            return Nmea(F("PUBX,00,{0},{1},{2},{3},{4},{5:F3},G3,{6:F1},{7:F1},{8:F3},{9:F2},{10:F3},,{11:F2},{12:F2},{13:F2},{14},0,0",
                Tod(utc), Coord(lat, 2), lat < 0 ? "S" : "N", Coord(lon, 3), lon < 0 ? "W" : "E", alt, hacc, hacc * 1.6,
                Math.Max(0.0, kmh), course, 0.0, hdop, hdop * 1.3, hdop * 0.9, sats));
        }

        private static string Zda(DateTime utc) => Nmea(F("GNZDA,{0},{1:00},{2:00},{3:0000},00,00", Tod(utc), utc.Day, utc.Month, utc.Year));

        /// <summary>UBX-SEC-UNIQID (class 0x27, id 0x03, 9-byte payload): 17 bytes.</summary>
        private static byte[] UniqIdFrame(byte[] id5)
        {
            var f = new List<byte> { 0xB5, 0x62, 0x27, 0x03, 0x09, 0x00, 0x01, 0x00, 0x00, 0x00 };
            f.AddRange(id5);
            byte a = 0, b = 0;
            for (int i = 2; i < f.Count; i++) { a += f[i]; b += a; }
            f.Add(a); f.Add(b);
            return f.ToArray();
        }

        /// <summary>Unix ms of the start; the value is taken as UTC whatever its Kind.</summary>
        private static long UnixMs(DateTime? startUtc) =>
            (DateTime.SpecifyKind(startUtc ?? DefaultStartUtc, DateTimeKind.Utc) - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerMillisecond;

        private static void EnsureFolder(string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        // ------------------------------------------------------------------ binary logger (.hex)
        /// <summary>UTF-8 text plus terminator (note: ImportConti40 decodes byte by byte, so non-ASCII texts are dropped there).</summary>
        private static byte[] Text(string s, string terminator = "\0") => Encoding.UTF8.GetBytes(s + terminator);

        private static byte[] Le(params object[] values)
        {
            var b = new List<byte>();
            foreach (object v in values) {
                if (v is short s) b.AddRange(BitConverter.GetBytes(s));
                else if (v is int i) b.AddRange(BitConverter.GetBytes(i));
                else if (v is uint u) b.AddRange(BitConverter.GetBytes(u));
                else if (v is float f) b.AddRange(BitConverter.GetBytes(f));
                else b.Add(Convert.ToByte(v, Inv));
            }
            return b.ToArray();
        }

        private static short I16(double v) => (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(v)));

        /// <summary>
        /// Binary logger recording, "new" layout: 0x0A (0x44), firmware 5.02, 0x51 +02:00 as the first
        /// timestamped record (sets the recording date), UTC timestamps, texts, markers, 0x57, 0x43,
        /// IMU 100 Hz, $PUBX,00 10 Hz (NF for the first 6 s) plus $GNZDA every 10 s, 0x56 1 Hz, 0x4F 10 Hz,
        /// odometer 0x58 every 10 s. No AA 55 pair occurs inside any record. northMetres moves the route north.
        /// </summary>
        public static string WriteLoggerHex(string path, string loggerId = "LOG-0042", string driver = "DRV-12", string job = "TP-2025-041",
            string vehicle = "VEH-07", int seconds = 120, DateTime? startUtc = null, double northMetres = 0, int satellites = 12)
        {
            var d = new Drive(seconds);
            var rng = new Random(4711);
            long t0 = UnixMs(startUtc);
            DateTime startTime = DateTimeOffset.FromUnixTimeMilliseconds(t0).UtcDateTime;
            var events = new List<KeyValuePair<double, byte[]>>();

            // Record: AA 55 type, u16 logger number, 6-byte LE ms time, payload. k nudges time and values.
            void Add(double t, byte type, Func<int, byte[]> payload)
            {
                for (int k = 0; k < 50; k++) {
                    var r = new List<byte> { 0xAA, 0x55, type, (byte)(LoggerNumber & 0xFF), (byte)(LoggerNumber >> 8) };
                    long ms = t0 + (long)Math.Round(t * 1000) + k;
                    for (int j = 0; j < 6; j++) r.Add((byte)(ms >> (8 * j)));
                    r.AddRange(payload(k));
                    bool sync = false;
                    for (int j = 1; j < r.Count - 1 && !sync; j++) sync = r[j] == 0xAA && r[j + 1] == 0x55;
                    if (!sync) { events.Add(new KeyValuePair<double, byte[]>(t, r.ToArray())); return; }
                }
                throw new InvalidOperationException("could not avoid AA 55 in record 0x" + type.ToString("X2"));
            }
            void AddText(double t, byte type, string s, string term = "\0") => Add(t, type, k => Text(s, term));

            // Header: 0x51 first among the timestamped records.
            Add(0.000, 0x51, k => new byte[] { 2, 0 });
            Add(0.002, 0x48, k => new byte[0]);
            AddText(0.004, 0x49, loggerId);
            AddText(0.006, 0x4C, driver);
            AddText(0.008, 0x4B, job);
            AddText(0.010, 0x59, vehicle);
            Add(0.012, 0x43, k => new byte[] { 101, 8, 0, 21 });                       // 100 Hz, ±500 °/s, ±2 g, LP 20 Hz
            Add(0.014, 0x4E, k => new byte[] { 0, 10, 0, 0, 1, 0 });                    // analog 10 Hz
            Add(0.016, 0x54, k => Le(0f, 1f, 402f, 0, 0));                              // PT100 Rref 402 Ω
            AddText(0.300, 0x44, Nmea("GNTXT,01,01,02,ANTSTATUS=OK"), "\r\n");
            Add(0.450, 0x57, k => UniqIdFrame(LoggerGnssId));
            Add(seconds / 2.0, 0x47, k => new byte[0]);                                   // set marker

            // GNSS at 10 Hz (record time = fix time + 40..55 ms latency)
            double dn = 0, de = 0, lastCourse = d.Course(0);
            for (int n = 5; n < seconds * 10; n++) {
                double t = n / 10.0;
                int i = d.Index(t);
                DateTime utc = startTime.AddMilliseconds(n * 100);
                Drift(rng, ref dn, 0.35, 25, 0.1); Drift(rng, ref de, 0.35, 25, 0.1);
                bool moving = d.V[i] > 0.3;
                if (moving) lastCourse = d.Course(i);
                double f = moving ? 1.0 : 0.3, latency = 0.040 + rng.NextDouble() * 0.015;
                string sentence = t < 6.0 ? Pubx(utc, 0, 0, 0, 0, 0, -1, 0, 0)
                    : Pubx(utc, d.Lat(i, dn * f + northMetres), d.Lon(i, de * f), 96.0 + 0.004 * d.S[i] + Gauss(rng, 0.3),
                        moving ? d.V[i] * 3.6 + Gauss(rng, 0.06) : Math.Abs(Gauss(rng, 0.06)),
                        moving ? (lastCourse + Gauss(rng, 0.15) + 360.0) % 360.0 : lastCourse,
                        satellites + (int)(1.5 * Math.Sin(t / 47.0) + rng.NextDouble()), 1.0 + rng.NextDouble() * 0.4, 0.7 + rng.NextDouble() * 0.2);
                AddText(t + latency, 0x44, sentence, "\r\n");
                if (n % 100 == 10) AddText(t + latency + 0.002, 0x44, Zda(utc), "\r\n");
            }

            // IMU at 100 Hz; logger turned 180° about Z: X points backwards, Y to the right.
            for (int n = 50; n < seconds * 100; n++) {
                double t = n / 100.0, vf = Math.Min(d.V[n] / 33.0, 1.0);
                short ax = I16(-(d.A[n] / G + Gauss(rng, 0.006 + 0.010 * vf)) * LsbPerG + 95);
                short ay = I16(-(d.ALat(n) / G + Gauss(rng, 0.006 + 0.010 * vf)) * LsbPerG - 60);
                short az = I16((1.0 + Gauss(rng, 0.004 + 0.02 * vf)) * LsbPerG + 40);
                short gx = I16(Gauss(rng, 0.3) * LsbPerDps), gy = I16(Gauss(rng, 0.3) * LsbPerDps);
                short gz = I16((d.YawDps(n) + Gauss(rng, 0.2)) * LsbPerDps), tdie = I16(3100 + 40 * Math.Sin(t / 90.0));
                Add(t, 0x42, k => Le(I16(ax + k % 3), I16(ay + k % 3), I16(az + k % 3), I16(gx + k % 3), I16(gy + k % 3), I16(gz + k % 3), tdie));
            }

            // Temperatures (~25 °C) and analog inputs.
            for (int n = 10; n < seconds * 10; n++) {
                double t = n / 10.0;
                double temp = 24.8 + 0.5 * t / Math.Max(1, seconds) + Gauss(rng, 0.04);
                int adc1 = AdcVolt(2.45 + 0.012 * d.V[d.Index(t)] + Gauss(rng, 0.004)), adc2 = AdcVolt(0.80 + Gauss(rng, 0.002));
                int adc3 = (int)Math.Round(Pt100(temp) * 2147483647.0 / 2500.0), adc4 = AdcVolt(5.02 + Gauss(rng, 0.003));
                Add(t + 0.003, 0x4F, k => Le(adc1 + 37 * k, adc2 + 37 * k, adc3 + 37 * k, adc4 + 37 * k, 0));  // k: a few LSB
                if (n % 10 == 0) {
                    int word = ((int)Math.Round(Pt100(temp + 0.3) / 402.0 * 32768.0) << 1) & 0xFFFE;
                    Add(t + 0.007, 0x56, k => { int w = (word + 2 * (k % 2)) & 0xFFFE; return new byte[] { (byte)(w >> 8), (byte)w, 0, 0 }; });
                }
                if (n % 100 == 0) { uint m = 1204511u + (uint)d.S[d.Index(t)]; Add(t + 0.009, 0x58, k => Le(m + (uint)k)); }
            }

            EnsureFolder(path);
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write)) {
                file.Write(new byte[] { 0xAA, 0x55, 0x0A, 0x44, 0x04, 0xAA, 0x55, 0x10, 5, 2 }, 0, 10);  // file format, firmware 5.02
                foreach (var e in events.OrderBy(e => e.Key)) file.Write(e.Value, 0, e.Value.Length);   // stable sort
            }
            return path;
        }

        private static double Pt100(double c) => 100.0 * (1 + 3.9083e-3 * c - 5.775e-7 * c * c);
        private static int AdcVolt(double v) => (int)Math.Round(v / 11.173194 * 2147483392.0);

        // ------------------------------------------------------------------ GNSS receiver log (.txt)
        /// <summary>
        /// GNSS text log of the same drive: first line $GNZDA (7 fields), $GNTXT, one binary
        /// UBX-SEC-UNIQID frame (B-3E9107C45B), then per second $GNZDA/$GNRMC/$GNGGA and $PUBX,00 at
        /// 10 Hz (NF for the first 9 s). CR LF line ends.
        /// </summary>
        public static string WriteGpsTxt(string path, int seconds = 120, DateTime? startUtc = null, int satellites = 14)
        {
            var d = new Drive(seconds);
            var rng = new Random(2025);
            DateTime start = DateTimeOffset.FromUnixTimeMilliseconds(UnixMs(startUtc)).UtcDateTime;
            var output = new MemoryStream();
            void Line(string s) { byte[] b = Encoding.ASCII.GetBytes(s + "\r\n"); output.Write(b, 0, b.Length); }

            Line(Zda(start));
            Line(Nmea("GNTXT,01,01,02,ANTSTATUS=OK"));
            byte[] frame = UniqIdFrame(ReceiverId);   // contains no '$', CR or LF
            output.Write(frame, 0, frame.Length);
            Line(Nmea("GNTXT,01,01,02,PROTVER=32.01"));

            double dn = 0, de = 0, lastCourse = d.Course(0);
            for (int n = 0; n < seconds * 10; n++) {
                double t = n / 10.0;
                int i = d.Index(t);
                DateTime utc = start.AddMilliseconds(n * 100);
                Drift(rng, ref dn, 0.45, 30, 0.1); Drift(rng, ref de, 0.45, 30, 0.1);
                bool moving = d.V[i] > 0.3, fix = t >= 9.0;
                if (moving) lastCourse = d.Course(i);
                double lat = d.Lat(i, dn), lon = d.Lon(i, de), alt = 96.0 + 0.004 * d.S[i];
                double kmh = moving ? Math.Max(0, d.V[i] * 3.6 + Gauss(rng, 0.05)) : Math.Abs(Gauss(rng, 0.04));
                int sats = satellites + (int)(2 * Math.Sin(t / 60.0) + rng.NextDouble());
                double hdop = 0.6 + rng.NextDouble() * 0.15;
                if (n % 10 == 0) {
                    if (n > 0) Line(Zda(utc));
                    string date = utc.ToString("ddMMyy", Inv), la = Coord(lat, 2), lo = Coord(lon, 3);
                    Line(fix ? Nmea(F("GNRMC,{0},A,{1},N,{2},E,{3:F3},{4:F2},{5},,,A,V", Tod(utc), la, lo, kmh / 1.852, lastCourse, date))
                             : Nmea(F("GNRMC,{0},V,,,,,,,{1},,,N,V", Tod(utc), date)));
                    Line(fix ? Nmea(F("GNGGA,{0},{1},N,{2},E,1,{3:00},{4:F2},{5:F1},M,44.2,M,,", Tod(utc), la, lo, Math.Min(sats, 12), hdop, alt - 44.2))
                             : Nmea(F("GNGGA,{0},,,,,0,00,99.99,,,,,,", Tod(utc))));
                }
                Line(fix ? Pubx(utc, lat, lon, alt + Gauss(rng, 0.2), kmh, moving ? (lastCourse + Gauss(rng, 0.1) + 360.0) % 360.0 : lastCourse,
                               sats, 0.8 + rng.NextDouble() * 0.3, hdop)
                         : Pubx(utc, 0, 0, 0, 0, 0, -1, 0, 0));
            }
            EnsureFolder(path);
            File.WriteAllBytes(path, output.ToArray());
            return path;
        }

        // ------------------------------------------------------------------ reference CSV
        /// <summary>gpsSog;gpsCog;gpsNumsat, 10 Hz rows of the same drive, m/s, -1 satellites for the first 5 s.</summary>
        public static string WriteReferenceCsv(string path, int seconds = 60)
        {
            var d = new Drive(seconds);
            var rng = new Random(99);
            var sb = new StringBuilder("gpsSog;gpsCog;gpsNumsat\r\n");
            double lastCourse = d.Course(0);
            for (int n = 0; n < seconds * 10; n++) {
                double t = n / 10.0;
                int i = d.Index(t);
                bool moving = d.V[i] > 0.3;
                if (moving) lastCourse = d.Course(i);
                if (t < 5.0) sb.Append("0.000;0.00;-1\r\n");
                else sb.Append(F("{0:F3};{1:F2};{2}\r\n", moving ? Math.Max(0, d.V[i] + Gauss(rng, 0.015)) : Math.Abs(Gauss(rng, 0.01)),
                    moving ? (lastCourse + Gauss(rng, 0.1) + 360.0) % 360.0 : lastCourse, 15 + (int)(2 * Math.Sin(t / 55.0) + rng.NextDouble())));
            }
            EnsureFolder(path);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return path;
        }
    }
}
