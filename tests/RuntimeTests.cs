using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using static Module1;

public unsafe class RuntimeTests
{
    static sbyte* Chars(string text) => (sbyte*)Marshal.StringToHGlobalAnsi(text);

    static string Text(std.cz* s) => new string(blz(s));

    [Fact]
    public void AssignAppendInsertGrowAndFree()
    {
        std.cz s;
        arl((std.fg*)&s);
        bcy(&s, Chars("/tmp/a/longer/folder/path"));
        Assert.Equal("/tmp/a/longer/folder/path", Text(&s));
        Assert.True(IsLargeString((std.fg*)&s));

        bcy(&s, Chars("short"));
        bda(&s, Chars(" + appended past sixteen"));
        bds(&s, 0, Chars("["));
        bnq(&s, (sbyte)']');
        Assert.Equal("[short + appended past sixteen]", Text(&s));
        Assert.Equal(31, *(int*)((byte*)&s + 16));

        apk(&s);
        Assert.False(IsLargeString((std.fg*)&s));
        Assert.Equal("", Text(&s));
        bds(&s, 0, Chars("ab"));
        bds(&s, 1, Chars("X"));
        Assert.Equal("aXb", Text(&s));
    }

    [Fact]
    public void GetlineReadsUpToTheDelimiterThenToTheEnd()
    {
        sbyte* text = Chars("first line\nsecond");
        std.et buffer;
        cdb(&buffer, text, text, text + 17);
        std.es stream;
        stream.rdbuf = &buffer;
        std.cz s;
        arl((std.fg*)&s);
        bcy(&s, Chars("old contents"));

        bnv(&stream, &s, (sbyte)'\n');
        Assert.Equal("first line", Text(&s));
        bnv(&stream, &s, (sbyte)'\n');
        Assert.Equal("second", Text(&s));
        bnv(&stream, &s, (sbyte)'\n');
        Assert.Equal("", Text(&s));
        apk(&s);
    }

    [Fact]
    public void FolderUnderWorkingDirectoryIsCreatedOnce()
    {
        string work = Path.Combine(Path.GetTempPath(), "crt" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        string before = Environment.CurrentDirectory;
        try {
            Environment.CurrentDirectory = work;
            std.cz path;
            arl((std.fg*)&path);
            Assert.Equal(uint.MaxValue, GetFileAttributesA(Chars(work + "/saves")));
            bqn(&path, Chars("/saves"));
            Assert.Equal(work + "/saves", Text(&path));
            Assert.True(Directory.Exists(work + "/saves"));
            Assert.Equal(0x10u, GetFileAttributesA(blz(&path)));
            Assert.Equal(0, CreateDirectoryA(blz(&path), null));
            apk(&path);

            File.WriteAllText(work + "/file", "x");
            Assert.Equal(0x80u, GetFileAttributesA(Chars(work + "/file")));
        } finally {
            Environment.CurrentDirectory = before;
            Directory.Delete(work, true);
        }
    }
}
