/*
 * Checks two lookups of the index manager after Service.Init: GetEnts, which picks known feature
 * phrases out of free text and counts them, and the region-word table, whose entry for a two-word
 * name fills both a state and a city id when the name belongs to both.
 */
using System.Collections.Generic;
using Xunit;

namespace NCIndex.Tests
{
    public class PublicCallsTests
    {
        [Fact]
        public void GetEntsPicksFeaturePhrases()
        {
            Service.Init();

            var ents = IndexManager.GetEnts("Beautiful home with 3 car garage, granite countertops and no pool.", 5);

            Assert.Equal(1, ents["3 car garage"]);
            Assert.Equal(1, ents["Granite countertops"]);
            Assert.Equal(1, ents["No pool (Negative)"]);
        }

        [Fact]
        public void AddToResultsFillsStateAndCityOfASharedName()
        {
            Service.Init();
            var results = new Dictionary<string, int>();
            // stateId and cityId start empty and come back set through ref.
            string stateId = "", cityId = "";

            // region.xml: the state New York (2) and its city New York (20)
            var added = IndexManager.FirstRegionWords["new"]["york"].AddToResults("new york", ref results, ref stateId, ref cityId);

            Assert.True(added);
            Assert.Equal("2", stateId);
            Assert.Equal("20", cityId);
            Assert.Equal(3, results["new york"]);
        }
    }
}
