/*
 * Updates an A2L file with values taken from a linked ELF object and writes the result to a new
 * file. It parses the A2L, reads the ELF debug information for the project's symbols, collects the
 * values to synchronize and prints each one in a color that depends on its kind, with a progress
 * percentage. It then writes the updated A2L. It returns 0 on success, -1 for a wrong argument
 * count or a failed A2L parse, and -2 for any exception.
 */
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
        private static int Main(string[] args){
            ulong min = 0, max = 0;
            // The caller's console color is saved so the finally block can restore it after every
            // return path and after exceptions.
            var parentForeColor = global::System.Console.ForegroundColor;
            try{
                global::System.Console.ForegroundColor = global::System.ConsoleColor.White;
                // Exactly three arguments are required; any other count prints usage and returns
                // -1 before any file is opened.
                if(args.Length != 3){
                    string name = Extensions.AppName;
                    global::System.Console.WriteLine(string.Format("{0} {1}", name, Extensions.AppVersion));
                    global::System.Console.WriteLine("Updates a A2L-file with values from a linked object.");
                    global::System.Console.WriteLine("-------------------------------------------------------");
                    global::System.Console.WriteLine("Usage: " + name + ".exe <A2l-file> <LinkFile> <OutputFile>");
                    global::System.Console.WriteLine("       " + name + ".exe ESDTest.a2l ESDTest.elf Updated.a2l");
                    global::System.Console.WriteLine("-------------------------------------------------------");
                    return -1;
                }

                using(var parser = new A2LParser()){
                    if(!parser.parse(args[0],false)){
                        global::System.Console.WriteLine("\"" + args[0] + "\" failed.");
                        return -1;
                    }
                    using(var elf = bravelia.Symbols.ELF.ELFFile.open(args[1],true)){
                        // The null-conditional operator passes null when the parser has no
                        // project.
                        elf.analyzeDwarf(parser.Project?.getSymbols(),false,1);

                        // min and max are passed by reference, so this call may change them.
                        var updateValues = elf.getValuesToSynchronize(parser,ref min,ref max);
                        // The counter i is 1-based, so the last value shows 100.0%; for example,
                        // item 3 of 4 prints 75.0%. With zero values the loop never runs, so there
                        // is no division by zero.
                        int i = 0,count = updateValues.Count;
                        uint updated;
                        foreach(var value in updateValues){
                            ++i;
                            // Types not listed here print nothing but still advance the progress
                            // counter.
                            switch(value.Type){
                                case UpdateType.AttributeFault: 
                                    global::System.Console.ForegroundColor = global::System.ConsoleColor.Red;
                                    global::System.Console.WriteLine("{0} {1} {2:0.0%}",value.AddressRef.Name,value.AddressRef.Type,(float)i / count);
                                    break;
                                case UpdateType.ValueFault: 
                                    global::System.Console.ForegroundColor = global::System.ConsoleColor.Green;
                                    global::System.Console.WriteLine("{0} {1} {2:0.0%}",value.AddressRef.Name,value.AddressRef.Type,(float)i / count);
                                    break;
                                case UpdateType.WrongValue:
                                case UpdateType.MissingValue:
                                    global::System.Console.ForegroundColor = global::System.ConsoleColor.Yellow;
                                    // Both the reference address and the value's own address are
                                    // printed as 8-digit uppercase hex.
                                    global::System.Console.WriteLine("0x{0:X08},{1:X08} {2} {3} {4:0.0%}",value.AddressRef.Address,value.Address,value.AddressRef.Name,value.AddressRef.Type,(float)i / count);
                                    break;
                            }
                        }

                        updated = elf.updateAndWriteA2L(updateValues,args[2],parser,true,true);
                        // Resets the color, since the loop leaves whatever color the last printed
                        // case set.
                        global::System.Console.ForegroundColor = global::System.ConsoleColor.White;
                        global::System.Console.WriteLine("{0} of {1} synchronized to \"{2}\"", updated, updateValues.Count,args[2]);
                    }
                }
                return 0;
            }
            catch(Exception ex){
                // Only the exception message is shown, and the distinct -2 code separates this
                // from usage or parse failures.
                global::System.Console.ForegroundColor = global::System.ConsoleColor.Red;
                global::System.Console.WriteLine("Fatal error: " + ex.Message);
                return -2;
            }
            finally{
                global::System.Console.ForegroundColor = parentForeColor;
            }
        
        }
    }
}
