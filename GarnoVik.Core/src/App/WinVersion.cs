/*
 * Holds this build's version name and turns an x.y.z name into one integer for comparison.
 */
using System;
using System.Globalization;

namespace GarnoVik.Core.App
{
    /// <summary>
    /// 本版版本号。Code = maj*10000 + min*100 + rev。
    /// </summary>
    public static class WinVersion
    {
        public const string Name = "2.4.64";

        public static int Code { get { return Encode(Name); } }

        public static int Encode(string versionName)
        {
            // A null name becomes "", which splits into one segment and is rejected; surrounding
            // whitespace is trimmed first.
            string[] seg = (versionName == null ? "" : versionName.Trim()).Split('.');
            if (seg.Length != 3)
                throw new ArgumentException("版本名必须是三段式 x.y.z：" + versionName);
            int[] v = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // Each segment must parse as a non-negative integer; a "-1" segment is rejected by
                // the range check.
                if (!int.TryParse(seg[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i]) || v[i] < 0)
                    throw new ArgumentException("版本段必须是非负整数：" + versionName);
            }
            // For example "2.4.64" gives 2*10000 + 4*100 + 64 = 20464; a minor or revision of 100
            // or more carries into the next field, so 1.0.100 and 1.1.0 both give 10100.
            return v[0] * 10000 + v[1] * 100 + v[2];
        }
    }
}
