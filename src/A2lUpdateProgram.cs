using System;
using System.Linq;
using bravelia.Helpers;
using bravelia.ASAP2;
using bravelia.Symbols;

using ELF = bravelia.Symbols.ELF;

namespace A2lElfUpdater
{
    class A2lUpdateProgram
    {
        private static int Main(string[] o){
ulong x=default(ulong),y=default(ulong);
            // Saved before anything changes the colour, so the finally block can put it back.
            var parentForeColor = global::System.Console.ForegroundColor;
            try{
                global::System.Console.ForegroundColor = global::System.ConsoleColor.White;
                // Exactly three arguments are required; anything else prints usage and returns -1.
                if(o.Length != 3){
                    string a = Extensions.AppName;
                    global::System.Console.WriteLine(string.Format("{0} {1}", a, Extensions.AppVersion));
                    global::System.Console.WriteLine("Updates a A2L-file with values from a linked object.");
                    global::System.Console.WriteLine("-------------------------------------------------------");
                    global::System.Console.WriteLine("Usage: " + a + ".exe <A2l-file> <LinkFile> <OutputFile>");
                    global::System.Console.WriteLine("       " + a + ".exe ESDTest.a2l ESDTest.elf Updated.a2l");
                    global::System.Console.WriteLine("-------------------------------------------------------");
                    return -1;
                }

                using(var parser = new A2LParser()){
                    if(!parser.parse(o[0],false)){
                        global::System.Console.WriteLine("\"" + o[0] + "\" failed.");
                        return -1;
                    }
                    using(var f = bravelia.Symbols.ELF.ELFFile.open(o[1],true)){
                        // When the parser has no project, the null-conditional passes null instead
                        // of throwing.
                        f.analyzeDwarf(parser.Project?.getSymbols(),false,1);

                        // x and y are passed by reference, so this call may change them.
                        var updateValues = f.getValuesToSynchronize(parser,ref x,ref y);
                        int i = 0,c = updateValues.Count;
                        uint updated;
                        foreach(var m in updateValues){
                            ++i;
                            // Only these four update types print a line; any other type is counted
                            // in the progress but prints nothing.
                            switch(m.Type){
                                case UpdateType.AttributeFault: 
                                    global::System.Console.ForegroundColor = global::System.ConsoleColor.Red;
                                    global::System.Console.WriteLine("{0} {1} {2:0.0%}",m.AddressRef.Name,m.AddressRef.Type,(float)i / (float)c);
                                    break;
                                case UpdateType.ValueFault: 
                                    global::System.Console.ForegroundColor = global::System.ConsoleColor.Green;
                                    global::System.Console.WriteLine("{0} {1} {2:0.0%}",m.AddressRef.Name,m.AddressRef.Type,(float)i / (float)c);
                                    break;
                                case UpdateType.WrongValue:
                                case UpdateType.MissingValue:
                                    global::System.Console.ForegroundColor = global::System.ConsoleColor.Yellow;
                                    // Shows the address from the description file next to the
                                    // address found in the linked file, both as eight hex digits.
                                    global::System.Console.WriteLine("0x{0:X08},{1:X08} {2} {3} {4:0.0%}",m.AddressRef.Address,m.Address,m.AddressRef.Name,m.AddressRef.Type,(float)i / (float)c);
                                    break;
                            }
                        }

                        // Returns how many of the collected items were written to the output file,
                        // which may be fewer than the total.
                        updated = f.updateAndWriteA2L(updateValues,o[2],parser,true,true);
                        global::System.Console.ForegroundColor = global::System.ConsoleColor.White;
                        global::System.Console.WriteLine("{0} of {1} synchronized to \"{2}\"", updated, updateValues.Count,o[2]);
                    }
                }
                return 0;
            }
            catch(Exception ex){
                global::System.Console.ForegroundColor = global::System.ConsoleColor.Red;
                global::System.Console.WriteLine("Fatal error: " + ex.Message);
                return -2;
            }
            finally{
                // Restores the colour saved at entry, so the caller's console keeps its colour
                // after any return, including the error returns and exceptions.
                global::System.Console.ForegroundColor = parentForeColor;
            }
        
        }
    }
}
