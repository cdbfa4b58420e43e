using Util;
using Xunit;

namespace Security.Tests
{
    public class UtilHelpersTests
    {
        [Fact]
        public void JsonObjectReadsAsDictionaryAndEmptyArrayAsNull()
        {
            var dictionary = Serializer.DeserializeObjectDictionary("{\"name\":\"scan\",\"level\":3}");
            Assert.Equal("scan", dictionary["name"]);
            Assert.Equal(3L, dictionary["level"]);
            Assert.Null(Serializer.DeserializeObjectDictionary("[]"));
            Assert.Equal(new[] { "a", "b" }, Serializer.DeserializeToArray("[\"a\",\"b\"]"));
        }

        [Fact]
        public void SecureStringRoundTripsAndCardLineIsMasked()
        {
            Assert.Equal("s3cret", "s3cret".ToSecureString().ToInsecureString());
            var card = new CreditCardInfo { Number = "4111111111111111", Type = "Visa", ExpMonth = "12", ExpYear = "29" };
            Assert.Equal("************1111; (Visa), exp. 12/29", card.ToString());
        }
    }
}
