// The rules that the jobs rest on: definition checks, JSON limits and strict reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Evtevik.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ValidateRefusesAmbiguousUnknownAndUnsafeDefinitions()
        {
            var p = Sample.Definition();
            p.Groups.Single(g => g.Id == "boats").Choices.Add(new Choice { Id = "boats-many", Name = "Many", Files = { "boats" } });
            Assert.Contains("Two selections produce the same file state. Merge those choices so the current state can be detected reliably.", Rules.Validate(p, true));

            p = Sample.Definition();
            p.Groups[0].Choices[0].Files.Add("ghost");
            p.Groups[1].Choices[1].Requires.Add("nowhere");
            p.Files[2].Path = "Scenery/../LIPZ.bgl";
            p.Files[3].Path = "C:\\LIPZ.bgl";
            p.Files[4].Id = p.Files[5].Id;
            var errors = Rules.Validate(p, true);
            Assert.Contains("Both RWY Ops (04R/22L, 04L/22R): unknown file.", errors);
            Assert.Contains("Static: invalid dependency or exclusion.", errors);
            Assert.Contains("Unsafe path: Scenery/../LIPZ.bgl", errors);
            Assert.Contains("Use a relative path with forward slashes: C:\\LIPZ.bgl", errors);
            Assert.Contains("Duplicate or missing file ID.", errors);

            p = Sample.Definition();
            p.BindingMode = "Fixed";
            Assert.Contains("Capture the reference fingerprint: " + Sample.V1, Rules.Validate(p, true));

            string root = Sample.Temp();
            Assert.Throws<Exception>(() => Data.Safe(root, "Scenery/aux.bgl"));
            Assert.Throws<Exception>(() => Data.Safe(root, "Scenery//a.bgl"));
            Assert.Equal(Path.Combine(root, "Scenery", "a.bgl"), Data.Safe(root, "Scenery/a.bgl"));
        }

        [Fact]
        public void JsonGuardRefusesDuplicateKeysDepthAndTrailingData()
        {
            Assert.Equal("Duplicate JSON key: A", Assert.Throws<Exception>(() => JsonGuard.Check("{\"a\":1,\"A\":2}")).Message);
            JsonGuard.Check(new string('[', 33) + new string(']', 33));
            Assert.Equal("JSON nesting limit exceeded.", Assert.Throws<Exception>(() => JsonGuard.Check(new string('[', 34) + new string(']', 34))).Message);
            Assert.Throws<Exception>(() => JsonGuard.Check("{} {}"));
            Assert.Throws<Exception>(() => JsonGuard.Check("{\"a\":\"x\ny\"}"));
        }

        [Fact]
        public void ReadingAProductNeedsEveryFieldWithItsExactName()
        {
            Assert.Equal("Missing or unknown fields in Product. Reopen a supported project file.", Assert.Throws<Exception>(() => Data.Read<Product>(Sample.DefinitionText().Replace("\"Icao\"", "\"ICAO\""))).Message);
            Assert.Equal("Missing or unknown fields in Group. Reopen a supported project file.", Assert.Throws<Exception>(() => Data.Read<Product>(Sample.DefinitionText().Replace("\"NoneLabel\": \"Off\",", ""))).Message);
            Assert.Equal("Project numbers must be integers.", Assert.Throws<Exception>(() => Data.Read<Product>(Sample.DefinitionText().Replace("\"BackgroundOpacity\": 14", "\"BackgroundOpacity\": 14.5"))).Message);
        }
    }
}
