// Stand-in for the CDP data-preparation program that ObleTor's AFTERPROCESS starts with the path
// of an ini file. The ini (key=value lines) names Input (the converter's output copy), Delimiter,
// Result and the outputs Data, Pin and Proc, each with the input fields it takes (DataFields=0,1…).
// Every input line gives one line in each output; the fields are joined by the delimiter. The
// Result file stays empty on success and holds the error text otherwise.
//   CdpStub.exe FILE.ini
namespace CdpStub
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    internal static class Program
    {
        static int Main(string[] args)
        {
            Dictionary<string, string> ini = File.ReadAllLines(args[0]).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            string result = ini["Result"];
            Encoding cp1251 = Encoding.GetEncoding(1251);
            try
            {
                string delimiter = ini.ContainsKey("Delimiter") ? ini["Delimiter"] : ";";
                string[] lines = File.ReadAllLines(ini["Input"], cp1251).Where(l => l.Trim().Length > 0).ToArray();
                foreach (string output in new[] { "Data", "Pin", "Proc" })
                {
                    if (!ini.ContainsKey(output))
                        continue;
                    int[] fields = ini[output + "Fields"].Split(',').Select(int.Parse).ToArray();
                    List<string> outLines = new List<string>();
                    foreach (string line in lines)
                    {
                        string[] f = line.Split(new[] { delimiter }, StringSplitOptions.None);
                        if (fields.Any(i => i >= f.Length))
                            throw new Exception("Неверная запись : " + line);
                        outLines.Add(string.Join(delimiter, fields.Select(i => f[i])));
                    }
                    File.WriteAllLines(ini[output], outLines, cp1251);
                }
                File.WriteAllText(result, "", cp1251);
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(result, ex.Message + Environment.NewLine, cp1251);
                return 1;
            }
        }
    }
}
