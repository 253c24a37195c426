/*
 * Runs the program's entry point in-process, capturing its return code and console output. The
 * tests check the usage text, a full update against fixture files, and the negative error codes.
 * In the update test, only the wrong and missing addresses linked in the ELF are rewritten in
 * Up.a2l.
 */
using System;
using System.IO;
using bravelia.Helpers;
using Xunit;

public class ProgramTests
{
    private static (int, string) run(params string[] args){
        var output = new StringWriter();
        // Console output is redirected for the whole process, so the captured text holds only what
        // is written after this call.
        Console.SetOut(output);
        return ((int)typeof(Extensions).Assembly.EntryPoint.Invoke(null, new object[]{ args }), output.ToString());
    }

    [Fact]
    public void usagePrintsNameAndVersion(){
        var (code, output) = run();
        Assert.Equal(-1, code);
        Assert.StartsWith("A2lElfUpdater " + Extensions.AppVersion + "\n", output);
    }

    [Fact]
    public void updateWritesLinkedAddresses(){
        Assert.Equal((0, "0x00000000,00403000 esdMissing CHARACTERISTIC 20.0%\n0x00001234,00403004 esdWrong AXIS_PTS 40.0%\n"
            + "esdNoAddress MEASUREMENT 80.0%\nesdUnknown CHARACTERISTIC 100.0%\n2 of 5 synchronized to \"Up.a2l\"\n"),
            run("ESDTest.a2l", "ESDTest.elf", "Up.a2l"));
        Assert.Equal(File.ReadAllText("ESDTest.a2l").Replace("VALUE 0 ", "VALUE 0x403000 ").Replace("0x1234", "0x403004"), File.ReadAllText("Up.a2l"));
    }

    [Fact]
    public void errorPathsReturnNegative(){
        File.WriteAllText("Bad.a2l", "/begin PROJECT P \"\"\n/end MODULE");
        Assert.Equal((-1, "\"Bad.a2l\" failed.\n"), run("Bad.a2l", "", ""));
        Assert.Equal((-1, "\"None.a2l\" failed.\n"), run("None.a2l", "", ""));
        // An input that fails on the ELF side returns -2, unlike the -1 for A2L failures.
        Assert.Equal(-2, run("ESDTest.a2l", "ESDTest.c", "").Item1);
    }
}
