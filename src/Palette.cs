/*
 * Builds one shared table of 8192 packed 0xRRGGBB colours. Entry 0 is black and every other entry
 * takes each channel from its own sine wave, mapped from [-1, 1] to 0..255. The table is static,
 * so each new Palette rebuilds it for all users.
 */
using System;


namespace MandelBrowser
{
    class Palette
    {
        const int palSize = 8192;

        public void MakePalette()
        {

            int n = palSize;
            palette = new int[n];

            for (int i = 0; i < n; i++)
            {
                int val= 0;
                if (i == 0)
                    val = 0;
                else
                {
                    int r = (int)((Math.Sin(i * 0.23) + 1.0) * 255.0) / 2;
                    int g = (int)((Math.Sin(i * 0.33 + 0.4) + 1.0) * 255.0) / 2;
                    int b = (int)((Math.Sin(i * 0.52 - 0.12) + 1.0) * 255.0) / 2;
                    val = ((r << 16) | (g << 8) | b);
                }
                palette[i] = val;
            }
        }

        public Palette()
        {
            MakePalette();
        }

        public int this[int index]
        {
            // Masking with 8191 wraps any index, negative ones included, into the table.
            get { return palette[index & 8191]; }
            set { palette[index & 8191] = value; }
        }
        public static int[] palette = null;
    }
}
