/*
 * Checks Updater's rules through small fixed inputs: version ordering, reading an update offer,
 * per-release rollout choice and matching a file against a hash.
 */
using System.Collections;
using System.IO;
using Xunit;

namespace DropForBusiness.Tests
{
    // The rules the update jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void NewerComparesPartByPartAsNumbers()
        {
            // Compared as text, "10" would sort before "9", so this passes only if each part is
            // compared as a number.
            Assert.True(Updater.Newer("1.8.10", "1.8.9"));
            Assert.False(Updater.Newer("1.8.7", "1.8.7"));
            // A part that is not a number makes the result false, even though 9 exceeds 8.
            Assert.False(Updater.Newer("1.9.x", "1.8.7"));
        }

        [Fact]
        public void ReadTakesOnlyACompleteOffer()
        {
            Assert.IsType<ArrayList>(Updater.Read("{\"v\":\"1.9.0\",\"url\":\"u\",\"sha256\":\"h\",\"bad\":[\"1.8.7\"]}")["bad"]);
            // An offer without sha256 is rejected as incomplete.
            Assert.Null(Updater.Read("{\"v\":\"1.9.0\",\"url\":\"u\"}"));
            Assert.Null(Updater.Read("[1]"));
        }

        [Fact]
        public void RolloutIsFixedForEachRelease()
        {
            Assert.False(Updater.InRollout("1.9.0", 0));
            Assert.True(Updater.InRollout("1.9.0", 100));
            // Repeating a call with the same release and percentage gives the same answer.
            Assert.Equal(Updater.InRollout("1.9.0", 50), Updater.InRollout("1.9.0", 50));
        }

        [Fact]
        public void SameFileComparesTheHashCaseIgnored()
        {
            string f = Path.GetTempFileName();
            File.WriteAllText(f, "abc");
            // The two hashes differ in letter case and in their final digit, so only the first can
            // match the file.
            Assert.True(Updater.SameFile(f, "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"));
            Assert.False(Updater.SameFile(f, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ae"));
        }
    }
}
