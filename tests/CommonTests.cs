/*
 * Unit tests for the shared helpers, run without starting a host. They cover JSON parsing and
 * writing, dictionary lookups with defaults, clamping, the ordered callback entry, random persona
 * values and the first-responder rule on character names.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Models;
using Solvario.Fivem.Core.Models;
using Xunit;

namespace Solvario.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Json_GivesNullForBlankOrInvalidText()
        {
            Assert.Null(Json.Parse<User>(null));
            Assert.Null(Json.Parse<User>("  "));
            Assert.Null(Json.Parse<User>("{not json"));
            // ParseStruct returns the type's default, 0 for int, when the text can't be parsed.
            Assert.Equal(0, Json.ParseStruct<int>("x"));
            Assert.Null(Json.Stringify(null));
            Assert.Equal("Ann", "{\"Name\":\"Ann\"}".Parse<User>().Name);
            Assert.Equal("{\"a\":1}", new { a = 1 }.Stringify());
        }

        [Fact]
        public void GetValue_GivesDefaultForMissingOrOtherType()
        {
            var d = new Dictionary<string, object> { { "n", 5L }, { "s", "x" } };
            // The stored value is a long, so asking for an int returns the default 0 instead of
            // converting.
            Assert.Equal(0, d.GetValue("n", 0));
            Assert.Equal("x", d.GetValue("s", ""));
            Assert.Equal("def", d.GetValue("missing", "def"));
        }

        [Fact]
        public void Clamp_KeepsToBounds()
        {
            Assert.Equal(10, Utils.Clamp(15, 0, 10));
            Assert.Equal(0, Utils.Clamp(-3, 0, 10));
            Assert.Equal(4, Utils.Clamp(4, 0, 10));
        }

        [Fact]
        public async Task CallbackHandlerEntry_RunsInOrderAwaitingEach()
        {
            var log = new List<string>();
            var entry = new CallbackHandlerEntry();
            Func<int, Task> slow = async n => { await Task.Delay(20); log.Add("slow" + n); };
            Action<int> fast = n => log.Add("fast" + n);
            entry += slow;
            entry += slow;
            entry += fast;
            // The log holds one slow1, so adding the same handler twice registers it once. slow1
            // comes before fast1 despite the 20 ms delay, so each handler is awaited before the
            // next one runs.
            await entry.Invoke(1);
            Assert.Equal(new[] { "slow1", "fast1" }, log);
            // Removing slow leaves only fast, whose fast2 becomes the third log entry.
            entry -= slow;
            await entry.Invoke(2);
            Assert.Equal("fast2", log[2]);
            // After Destroy, Invoke runs nothing and the log stays at three entries.
            entry.Destroy();
            await entry.Invoke(3);
            Assert.Equal(3, log.Count);
        }

        [Fact]
        public void Persona_DrawsWithinItsRanges()
        {
            // Fifty draws alternate the constructor flag, so both weight ranges are exercised.
            for (int i = 0; i < 50; i++)
            {
                var p = new Persona(i % 2 == 0);
                Assert.Equal($"{p.FirstName} {p.LastName}", p.FullName);
                var dob = Regex.Match(p.DateOfBirth, @"^(\d\d)/(\d\d)/(\d{4})$");
                Assert.True(dob.Success);
                Assert.InRange(int.Parse(dob.Groups[1].Value), 1, 12);
                // The day stays between 1 and 28, which is a valid day in every month.
                Assert.InRange(int.Parse(dob.Groups[2].Value), 1, 28);
                Assert.InRange(int.Parse(dob.Groups[3].Value), 1960, 2000);
                // Heights run from 5'01" to 5'11", with a leading zero below 10 inches.
                Assert.Matches("^5' (0[1-9]|1[01])\"$", p.Height);
                int weight = int.Parse(p.Weight.Replace("lbs", ""));
                if (p.Male) Assert.InRange(weight, 155, 199); else Assert.InRange(weight, 110, 179);
            }
        }

        [Fact]
        public void CharacterNames_FirstRespondersAreTypesOneToThree()
        {
            Assert.False(new CharacterNames().IsFirstResponder);
            Assert.True(new CharacterNames { DeptType = 3 }.IsFirstResponder);
            // A default DeptType is not a first responder, 3 is and 4 is not, which marks the top
            // of the one-to-three range.
            Assert.False(new CharacterNames { DeptType = 4 }.IsFirstResponder);
        }
    }
}
