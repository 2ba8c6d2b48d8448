/*
 * Rebuilds an IDateFilterRule from JSON. The whole object is loaded first, and its type property
 * picks the rule class. Only the fields that class needs (days, includeNow, date, date2) are then
 * read, using the same serializer, so nested date data goes through whatever converters that
 * serializer carries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Date.Filter.Serialization
{
    public static class RuleReader
    {
        public static IDateFilterRule Read(JsonReader reader, JsonSerializer serializer)
        {
            // Loading the full token lets properties be looked up by key, whatever order
            // RuleWriter wrote them in.
            var jsonObject = JToken.ReadFrom(reader);
            // The type property is required here, since ToObject is called directly on the indexer
            // result.
            var type = jsonObject[RuleConverter.TypeKey].ToObject<DateFilterRuleType>(serializer);
            switch (type)
            {
                case DateFilterRuleType.NotSet:
                    return new NotSetRule();
                case DateFilterRuleType.BeforeNow:
                    return new BeforeNowRule();
                case DateFilterRuleType.MoreThanNDaysAgo:
                {
                    var days = ReadDays(jsonObject, serializer);
                    return new MoreThanNDaysAgoRule(days);
                }
                case DateFilterRuleType.WithinLastNDays:
                {
                    var days = ReadDays(jsonObject, serializer);
                    return new WithinLastNDaysRule(days);
                }
                case DateFilterRuleType.InNDaysFromNow:
                {
                    var days = ReadDays(jsonObject, serializer);
                    // Unlike the dates, days and includeNow are read without a null check, so they
                    // must exist for this rule type.
                    var includeNow = jsonObject[RuleConverter.IncludeNowKey].ToObject<bool>(serializer);
                    return new InNDaysFromNowRule(days, includeNow);
                }
                case DateFilterRuleType.CustomEqual:
                {
                    var date = ReadDateData(jsonObject, serializer);
                    return new EqualCustomRule(date);
                }
                case DateFilterRuleType.CustomLess:
                {
                    var date = ReadDateData(jsonObject, serializer);
                    return new LessCustomRule(date);
                }
                case DateFilterRuleType.CustomLessOrEqual:
                {
                    var date = ReadDateData(jsonObject, serializer);
                    return new LessOrEqualCustomRule(date);
                }
                case DateFilterRuleType.CustomMore:
                {
                    var date = ReadDateData(jsonObject, serializer);
                    return new MoreCustomRule(date);
                }
                case DateFilterRuleType.CustomMoreOrEqual:
                {
                    var date = ReadDateData(jsonObject, serializer);
                    return new MoreOrEqualCustomRule(date);
                }
                case DateFilterRuleType.CustomBetween:
                {
                    var date = ReadDateData(jsonObject, serializer);
                    // The second bound is stored under its own key so that both dates of a range
                    // fit in one object.
                    var date2 = ReadDateData(jsonObject, serializer, RuleConverter.Date2Key);
                    return new BetweenCustomRule(date, date2);
                }
                // An unrecognised type value yields a null rule rather than an exception.
                default:
                    return null;
            }
        }

        private static int ReadDays(JToken token, JsonSerializer serializer)
        {
            return token[RuleConverter.DaysKey].ToObject<int>(serializer);
        }

        private static IDateData ReadDateData(JToken token, JsonSerializer serializer)
        {
            return ReadDateData(token, serializer, RuleConverter.DateKey);
        }

        private static IDateData ReadDateData(JToken token, JsonSerializer serializer, string key)
        {
            // A missing date key gives a null IDateData instead of throwing. This matches the
            // writer, which leaves the key out when a rule's bound is null.
            return token[key]?.ToObject<IDateData>(serializer);
        }
    }
}
