/*
 * Checks which patch ConfigReader offers for a version. Each case parses inline JSON through From
 * and expects one of three results: a triple of base url, file name and target version, null when
 * there is nothing newer, or the parse error.
 */
using System;
using System.Threading.Tasks;
using Launchie;
using Xunit;

namespace LaunchieTests {
    public class ConfigReaderTests {
        private static string[] From(string config, string version) {
            // Single quotes become double ones so the configs can be written inline.
            return new ConfigReader(config.Replace('\'', '"'), "http://repo").from(version);
        }

        /// <summary>
        /// From 1.0, the target 1.3 wins over 1.2 and 1.1, and 2.0 is not offered because it starts
        /// from 1.3.
        /// </summary>
        [Fact]
        public void OffersTheNewestVersionReachableInOneStep() {
            // Several patches from one version, and "to" as a list.
            Assert.Equal(new[] { "http://repo", "1.0_1.3.zip", "1.3" },
                From("{ 'patches': [ { 'from': '1.0', 'to': '1.2' }, { 'from': '1.0', 'to': [ '1.1', '1.3' ] }, { 'from': '1.3', 'to': '2.0' } ] }", "1.0"));
            Assert.Null(From("{ 'patches': [ { 'from': '1.0', 'to': '1.2' } ] }", "1.2"));
        }

        [Fact]
        public void DictionaryEntriesWithAndWithoutUrl() {
            // Here 1.10 beats 1.9, so version parts compare as numbers; an entry's own url takes
            // the place of both the base and the file name.
            Assert.Equal(new[] { "http://cdn/p.zip", null, "1.10" },
                From("{ 'patches': [ { 'from': '1.0', 'to': [ '1.9', { 'ver': '1.10', 'url': 'http://cdn/p.zip' } ] } ] }", "1.0"));
            Assert.Equal(new[] { "http://repo", "1.0_1.2.zip", "1.2" },
                From("{ 'patches': [ { 'from': '1.0', 'to': { 'ver': '1.2' } } ] }", "1.0"));
        }

        [Fact]
        public void ShorterVersionsArePadded() {
            // Padding makes 1.2.0 equal to 1.2, so it is no update; of the tied 1.3 and 1.3.0, the
            // one listed first is kept.
            Assert.Null(From("{ 'patches': [ { 'from': '1.2', 'to': '1.2.0' } ] }", "1.2"));
            Assert.Equal("1.3", From("{ 'patches': [ { 'from': '1.2', 'to': [ '1.3', '1.2.9', '1.3.0' ] } ] }", "1.2")[2]);
        }

        [Fact]
        public async Task MalformedConfigGivesTheParseError() {
            foreach (string config in new[] { "{ 'patches' [ ] }", "{ 'patches': [ ], 'size': 10 }", "{ 'patches': [ '1.0' } }" }) {
                Task<Exception> parse = Task.Run(() => Record.Exception(() => new ConfigReader(config.Replace('\'', '"'), "http://repo")));
                // Racing the parse against five seconds makes a parser stuck in a loop fail the
                // test rather than hang the run.
                Assert.Same(parse, await Task.WhenAny(parse, Task.Delay(5000)));
                Assert.Equal("Error while parsing config.json", (await parse).Message);
            }
        }
    }
}
