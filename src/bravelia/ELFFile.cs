/*
 * Collects variable addresses from an ELF file's DWARF debug data and compares them with the
 * objects parsed from an A2L text. Once open and analyzeDwarf have filled the name-to-address map,
 * getValuesToSynchronize classifies each A2L object against it, and updateAndWriteA2L rewrites the
 * chosen address tokens in the parser's Text and saves the result. The stream stays open until
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using bravelia.ASAP2;
using LibObjectFile.Dwarf;
using LibObjectFile.Elf;

namespace bravelia.Symbols
{
    public enum UpdateType { UpToDate, AttributeFault, ValueFault, WrongValue, MissingValue }

    public class UpdateValue
    {
        public UpdateType Type { get; set; }
        public A2LObject AddressRef { get; set; }
        public ulong Address { get; set; }
    }
}

namespace bravelia.Symbols.ELF
{
    public class ELFFile : IDisposable
    {
        private Stream stream;
        private ElfFile elf;
        /// <summary>
        /// Maps a variable name to its DWARF address; a later DIE with the same name overwrites an
        /// earlier one.
        /// </summary>
        private Dictionary<string, ulong> addresses = new();

        public static ELFFile open(string fileName, bool keepOpen){
            var f = new ELFFile{ stream = File.OpenRead(fileName) };
            f.elf = ElfFile.Read(f.stream, new ElfReaderOptions{ UseSubStream = keepOpen });
            return f;
        }

        public void analyzeDwarf(ICollection<string> symbols, bool externalOnly, int depth){
            void analyze(IEnumerable<DwarfDIE> dies, int level){
                foreach(var die in dies){
                    // A variable has a fixed address only when its location expression starts with
                    // an address operation, whose operand is that address.
                    if(die is DwarfDIEVariable v && v.Location?.AsExpression?.Operations.FirstOrDefault() is { } op && op.Kind == DwarfOperationKind.Addr){
                        // A definition after an extern declaration has its name there.
                        var d = v.Specification as DwarfDIEVariable ?? v;
                        if((symbols == null || symbols.Contains(d.Name)) && (!externalOnly || d.External == true))
                            addresses[d.Name] = op.Operand1.U64;
                    }
                    // depth counts the levels to visit: 1 means only a unit's top-level DIEs, and
                    // 2 adds their children.
                    if(level > 1)
                        analyze(die.Children, level - 1);
                }
            }
            foreach(var unit in DwarfFile.ReadFromElf(elf).InfoSection.Units)
                analyze(unit.Root.Children, depth);
        }

        public List<UpdateValue> getValuesToSynchronize(A2LParser parser, ref ulong min, ref ulong max){
            // Becomes the smallest and largest found address, or keeps the passed value when no
            // address was found.
            min = addresses.Values.DefaultIfEmpty(min).Min();
            max = addresses.Values.DefaultIfEmpty(max).Max();
            return (parser.Project ?? new A2LProject()).ConvertAll(o => new UpdateValue{ AddressRef = o,
                Type = !addresses.TryGetValue(o.Name, out var a) ? UpdateType.ValueFault : o.Index < 0 ? UpdateType.AttributeFault
                    : o.Address == 0 ? UpdateType.MissingValue : o.Address != a ? UpdateType.WrongValue : UpdateType.UpToDate,
                Address = a });
        }

        public uint updateAndWriteA2L(List<UpdateValue> values, string fileName, A2LParser parser, bool wrong, bool missing){
            var text = new StringBuilder(parser.Text);
            // Edits run from the highest index down, so that a replacement of a different length
            // does not shift the indices still to be edited.
            var update = values.Where(v => wrong && v.Type == UpdateType.WrongValue || missing && v.Type == UpdateType.MissingValue).OrderByDescending(v => v.AddressRef.Index).ToList();
            foreach(var v in update)
                text.Remove(v.AddressRef.Index, v.AddressRef.Length).Insert(v.AddressRef.Index, "0x" + v.Address.ToString("X"));
            File.WriteAllText(fileName, text.ToString(), Encoding.Latin1);
            return (uint)update.Count;
        }

        public void Dispose(){
            stream.Dispose();
        }
    }
}
