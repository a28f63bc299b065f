/*
 * Carries the leaders of one race and category, with Results holding them as a JSON string;
 * Country is always "all" where HomeFragmentv2 fills it.
 */
using Newtonsoft.Json;

namespace SeldeTor.Droid
{
    public class ResultJson2
    {
        [JsonProperty("Race")]
        public string Race { get; set; }

        [JsonProperty("Category")]
        public string Category { get; set; }

        [JsonProperty("Country")]
        public string Country { get; set; }

        [JsonProperty("Results")]
        public string Results { get; set; }
    }
}
