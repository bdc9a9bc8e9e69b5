/*
 * Reads the reader settings, one value a line: the port name, the antenna setting number, then
 * the demodulator codes separated by commas (the line may be absent or empty).
 */
namespace Configuration
{
    using System;
    using System.IO;
    using System.Linq;
    internal class SettingsFile
    {
        private readonly string[] lines;
        internal SettingsFile(string path)
        {
            lines = File.ReadAllLines(path);
        }
        internal string GetPortName()
        {
            return lines[0].Trim();
        }
        internal int GetAntennaSetting()
        {
            return int.Parse(lines[1].Trim());
        }
        internal int[] GetCodes()
        {
            if (lines.Length < 3)
            {
                return new int[0];
            }
            return lines[2].Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                .Select(code => int.Parse(code.Trim())).ToArray();
        }
    }
}
