/*
 * Checks the helpers the client shares: ValueConvertor's size, unit, percent and word arithmetic,
 * the JSON helper pairs with DecimalConverter, and CollectionHelper. The expected strings pin
 * exact formatting, such as the space before the percent sign in the zero case.
 */
using MiveRel.Service.Client.Common;
using MiveRel.Service.Client.Common.Serialization;
using MiveRel.Service.Client.Common.Types;
using Newtonsoft.Json;
using static MiveRel.Service.Client.Common.ValueConvertor;

namespace MiveRel.Tests;

public class ValueConvertorTests
{
    [Fact]
    public void SizesAndNumbers()
    {
        // 3 * 1024^3 = 3221225472 bytes. 1610612736 is 1.5 * 1024^3, so it prints as "1.5GB", and
        // 5 MiB takes the MB unit.
        Assert.Equal(3UL * 1024 * 1024 * 1024, GbToBytes(3));
        Assert.Equal("1.5GB", ConvertToCapacityWithUnitsAndReturnString(1610612736, 1024, DigitalInformationUnit.bytes));
        Assert.Equal("MB", GetValueUnits(5 * 1024 * 1024, DigitalInformationUnit.bytes));
        // 1 of 4 gives "25%" with no space. 1 of 3 gives 33.33, with two decimal places.
        Assert.Equal("25%", ConvertToPercentsAndReturnString(1, 4));
        Assert.Equal(33.33, ConvertToPercents(1, 3));
        // The first argument is the high word: 1 * 2^32 + 5 = 4294967296 + 5 = 4294967301.
        Assert.Equal(4294967301L, ConvertFrom32BitTo64(1, 5));
        Assert.Equal(typeof(MiverelDevice), ValueConvertor.GetType("MiveRel.Service.Client.Common.Types.MiverelDevice"));
    }

    [Fact]
    public void CapacityLabelsFollowTheBaseAndZero()
    {
        // With base 1000 and bits, 2000 is exactly 2, with the lowercase unit "Kb". With base 1024
        // and bytes, 2000 / 1024 = 1.953125 prints as "1.95KB".
        Assert.Equal("2Kb", ConvertToCapacityWithUnitsAndReturnString(2000, 1000, DigitalInformationUnit.bits));
        Assert.Equal("1.95KB", ConvertToCapacityWithUnitsAndReturnString(2000, 1024, DigitalInformationUnit.bytes));
        // Zero takes the smallest unit: "0B" for bytes and "b" for bits.
        Assert.Equal("0B", ConvertToCapacityWithUnitsAndReturnString(0, 1024, DigitalInformationUnit.bytes));
        Assert.Equal("b", GetValueUnits(0, DigitalInformationUnit.bits));
        // The second argument is the power of the base: 1572864 / 1024^2 = 1.5.
        Assert.Equal(1.5, ConvertToCapacity(1536UL * 1024, 2, 1024));
    }

    [Fact]
    public void PercentOfZeroDenominatorIsZero()
    {
        // A zero denominator gives 0 instead of dividing, and its string form is "0 %", with a
        // space.
        Assert.Equal("0 %", ConvertToPercentsAndReturnString(5, 0));
        Assert.Equal(0, ConvertToPercents(5, 0));
    }

    [Fact]
    public void HighWordIsShiftedAboveTheLowWord()
    {
        // uint.MaxValue as the low word comes back as 4294967295, not sign-extended. 1 as the high
        // word alone gives 2^32.
        Assert.Equal(uint.MaxValue, ConvertFrom32BitTo64(0, uint.MaxValue));
        Assert.Equal(1L << 32, ConvertFrom32BitTo64(1, 0));
    }
}

public class JsonTests
{
    class Holder
    {
        [JsonConverter(typeof(DecimalConverter))]
        public decimal Value { get; set; }

        [JsonConverter(typeof(DecimalConverter))]
        public decimal? Maybe { get; set; }
    }

    static Holder Read(string json) => JsonSerializationHelper.FromJsonNew<Holder>(json);

    [Fact]
    public void RoundTripsDeviceThroughBothHelperPairs()
    {
        var device = new MiverelDevice { FilePath = @"C:\pool\a.img", Name = "a", Size = 1024 };

        var json = JsonSerializationHelper.ToJsonNew(device);
        // ToJsonNew writes FilePath under the JSON name "File", and FromJsonNew reads it back from
        // there. The ToJson/FromJson pair is checked only for a round trip.
        Assert.Contains("\"File\":", json);
        var back = JsonSerializationHelper.FromJsonNew<MiverelDevice>(json);
        Assert.Equal(@"C:\pool\a.img", back.FilePath);
        Assert.Equal(1024m, back.Size);

        var dataContract = JsonSerializationHelper.FromJson<MiverelDevice>(JsonSerializationHelper.ToJson(device));
        Assert.Equal(@"C:\pool\a.img", dataContract.FilePath);
        var untyped = (MiverelDevice)JsonSerializationHelper.FromJson(JsonSerializationHelper.ToJson(device), typeof(MiverelDevice));
        Assert.Equal("a", untyped.Name);
    }

    [Fact]
    public void DecimalConverterReadsNumbersStringsAndNulls()
    {
        Assert.Equal(12.5m, Read("{\"Value\": 12.5}").Value);
        Assert.Equal(7m, Read("{\"Value\": \"7\"}").Value);
        // Numeric strings are parsed, including a thousands separator ("1,024.5" gives 1024.5).
        // Text that is not a number gives 0, as does null for a plain decimal, while the nullable
        // one keeps null.
        Assert.Equal(1024.5m, Read("{\"Value\": \"1,024.5\"}").Value);
        Assert.Equal(0m, Read("{\"Value\": \"lots\"}").Value);
        Assert.Equal(0m, Read("{\"Value\": null}").Value);
        Assert.Null(Read("{\"Maybe\": null}").Maybe);
        Assert.Equal(3m, JsonSerializationHelper.FromJsonNew<MiverelDeviceInfo>("{\"DeviceSize\": \"3\"}").DeviceSize);
    }

    [Fact]
    public void DecimalConverterRefusesOtherTokens()
    {
        // A boolean token is neither a number, a string nor null, so it must fail with
        // JsonSerializationException.
        Assert.Throws<JsonSerializationException>(() => Read("{\"Maybe\": true}"));
    }
}

public class CollectionHelperTests
{
    [Fact]
    public void CollectionsAreComparedAndJoined()
    {
        Assert.True(new[] { 2, 2, 2 }.AllTheSame());
        Assert.Equal("1 2 3", CollectionHelper.IEnumerableToString(new[] { 1, 2, 3 }, " "));
        Assert.True(CollectionHelper.IsEnumerableType(typeof(List<int>)));
        Assert.False(CollectionHelper.IsEnumerableType(typeof(int)));
    }

    [Fact]
    public void AllTheSameNeedsItemsThatAgree()
    {
        // AllTheSame is false for an empty sequence and true for a single item.
        // IEnumerableToString returns null for a null input.
        Assert.False(Array.Empty<int>().AllTheSame());
        Assert.True(new[] { "x" }.AllTheSame());
        Assert.False(new[] { "x", "y" }.AllTheSame());
        Assert.Null(CollectionHelper.IEnumerableToString<int>(null));
    }
}
