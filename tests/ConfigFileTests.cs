/*
 * xUnit tests for ConfigFile: INI parsing from a stream, typed lookups with defaults, escaping on
 * save and reflection mapping onto nested static classes. The nested Settings class is the mapping
 * target. Its properties are static, so the mapping test leaves them set for the rest of the
 * process.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class ConfigFileTests
    {
        public static class Settings
        {
            public static class Port
            {
                public static int Http_Port { get; set; }
                public static string[] Hosts { get; set; }
            }

            public static class Switch
            {
                public static bool On { get; set; }
            }
        }

        private static ConfigFile Parse(string text)
        {
            return new ConfigFile(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void ReadsSectionsTypedValuesArraysAndSkipsComments()
        {
            // The text has several traps: Port appears twice and the later 8080 must win, with the
            // text after ';' dropped. "[1]" inside a value must not open a section, a '#' line is
            // a comment even if it holds brackets, Name carries an escape sequence, and
            // Host(0)/Host(1) form an array.
            ConfigFile file = Parse("top=1\n# [Commented] out=2\n[Server]\nPort=1\nPath=/data[1]\nPort=8080 ; trailing comment\nEnabled=true\n"
                + "Mode=SpecialChar\nName=a!61%gent\nHost(0)=h0\nHost(1)=h1\n");

            Assert.Equal(1, file.GetValue<int>("", "top"));
            Assert.False(file.ContainsSection("Commented"));
            Assert.Equal(8080, file.GetValue<int>("Server", "Port"));
            Assert.Equal("/data[1]", file.GetValue<string>("Server", "Path"));
            Assert.True(file.GetValue<bool>("Server", "Enabled"));
            Assert.Equal(ConfigFile.EncodeMode.SpecialChar, file.GetValue<ConfigFile.EncodeMode>("Server", "Mode"));
            Assert.Equal("a=gent", file.GetValue<string>("Server", "Name"));
            Assert.Equal(new[] { "h0", "h1" }, file.GetValueArray("Server", "Host"));
            // Missing keys give default(T): 0 for int, and null for string even when the whole
            // section is missing.
            Assert.Equal(0, file.GetValue<int>("Server", "Missing"));
            Assert.Null(file.GetValue<string>("Nowhere", "Name"));
        }

        [Fact]
        public void SaveEscapesSpecialCharactersAndReadsThemBackUnchanged()
        {
            string path = Path.GetTempFileName();
            try
            {
                ConfigFile file = new ConfigFile();
                // The value holds each character the format treats specially. Save must escape
                // them, so the raw "a[b]" never reaches the file, yet reading it back must return
                // the value intact.
                file.SetValue("Main", "Value", "a[b]=c#d;e%f!g");
                // Add merges another parsed file's sections into this one, and they must survive
                // the save as well.
                file.Add(Parse("[Extra]\nKey=1\n"));
                file.Save(path);

                Assert.DoesNotContain("a[b]", File.ReadAllText(path));
                ConfigFile read = new ConfigFile(path);
                Assert.Equal("a[b]=c#d;e%f!g", read.GetValue<string>("Main", "Value"));
                Assert.Equal(1, read.GetValue<int>("Extra", "Key"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MapsSectionsOntoNestedStaticClassesAndWritesThemBack()
        {
            // Mapping matches each section to the nested class of the same name and each key to a
            // static property there; indexed keys fill a string array.
            Parse("[Port]\nHttp_Port=81\nHosts(0)=a\nHosts(1)=b\n[Switch]\nOn=true\n").Mapping(typeof(Settings));

            Assert.Equal(81, Settings.Port.Http_Port);
            Assert.Equal(new[] { "a", "b" }, Settings.Port.Hosts);
            Assert.True(Settings.Switch.On);
            // The expected text lists sections in declaration order, arrays as indexed keys and
            // bools in .NET form ("True"), with lines joined by Environment.NewLine and a trailing
            // newline.
            Assert.Equal(string.Join(Environment.NewLine, "[Port]", "Http_Port=81", "Hosts(0)=a", "Hosts(1)=b", "[Switch]", "On=True", ""),
                ConfigFile.ToString(typeof(Settings)));
        }
    }
}
