/*
 * Reads a text file as Latin1, checks that its /begin and /end keywords nest and pair by name,
 * and, when a /begin PROJECT block exists, collects every CHARACTERISTIC, AXIS_PTS and MEASUREMENT
 * block into an A2LProject. Each object keeps the character index and length of its address token
 * within Text, so a caller can later splice new addresses into the same text. Project stays null
 * when no PROJECT block is found, and Dispose clears both properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace bravelia.ASAP2
{
    public class A2LObject
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public ulong Address { get; set; }
        // The address in the text; -1 for none.
        public int Index { get; set; } = -1;
        public int Length { get; set; }
    }

    // The address objects, in file order.
    public class A2LProject : List<A2LObject>
    {
        public ICollection<string> getSymbols(){
            return new HashSet<string>(ConvertAll(o => o.Name));
        }
    }

    public class A2LParser : IDisposable
    {
        public A2LProject Project { get; private set; }
        // Latin1, so the text is written back byte for byte.
        public string Text { get; private set; }

        public bool parse(string fileName, bool throwOnError){
            try{
                Text = File.ReadAllText(fileName, Encoding.Latin1);
                var open = new Stack<string>();
                // The stack holds the open keywords, and each /end must match the most recent
                // unclosed /begin; for example /begin A /begin B /end A throws because B is on
                // top.
                foreach(Match m in Regex.Matches(Text, @"/(begin|end)\s+(\w+)")){
                    if(m.Groups[1].Value == "begin")
                        open.Push(m.Groups[2].Value);
                    else if(!open.TryPop(out var begin) || begin != m.Groups[2].Value)
                        throw new FormatException(m.Value + " has no /begin.");
                }
                if(open.Count > 0)
                    throw new FormatException("/begin " + open.Peek() + " has no /end.");
                // Without a PROJECT block, parsing still succeeds but Project stays null.
                if(!Regex.IsMatch(Text, @"/begin\s+PROJECT\b"))
                    return true;
                Project = new A2LProject();
                // The lazy body match stops at the first /end with the same keyword, and the
                // quoted string after the name is consumed before the body group starts.
                foreach(Match m in Regex.Matches(Text, @"/begin\s+(CHARACTERISTIC|AXIS_PTS|MEASUREMENT)\s+(\S+)\s+""[^""]*""(.*?)/end\s+\1", RegexOptions.Singleline)){
                    var o = new A2LObject{ Name = m.Groups[2].Value, Type = m.Groups[1].Value };
                    var body = m.Groups[3];
                    // The address is the token after ECU_ADDRESS for a MEASUREMENT, the first body
                    // token for AXIS_PTS, and the second body token for CHARACTERISTIC.
                    var a = Regex.Match(body.Value, o.Type == "MEASUREMENT" ? @"\bECU_ADDRESS\s+(\S+)" : o.Type == "AXIS_PTS" ? @"^\s+(\S+)" : @"^\s+\S+\s+(\S+)").Groups[1];
                    if(a.Success){
                        // The match ran on body.Value alone, so adding the body's own index gives
                        // the position in Text.
                        o.Index = body.Index + a.Index;
                        o.Length = a.Length;
                        // Tokens starting with 0x are read as hex and others as decimal; a token
                        // that is neither makes Convert throw, which ends the whole parse.
                        o.Address = Convert.ToUInt64(a.Value, a.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 16 : 10);
                    }
                    Project.Add(o);
                }
                return true;
            }
            catch when(!throwOnError){
                return false;
            }
        }

        public void Dispose(){
            Project = null;
            Text = null;
        }
    }
}
