using Dravidor.GUI.Portable.Theming;
using Xunit;

public class GuiFoundationTests
{
	[Fact]
	public void FontSpecifierParsesWhatItPrints()
	{
		var font = new PortableFontSpecifier { FontFamily = "Consolas", Size = 11 };
		Assert.Equal("{Font Consolas, Size=11}", font.ToString());
		// TryParse returns a nullable value; the text ToString gives parses back to the same
		// family and size.
		var parsed = PortableFontSpecifier.TryParse(font.ToString()).Value;
		Assert.Equal("Consolas", parsed.FontFamily);
		Assert.Equal(11, parsed.Size);
		Assert.Equal(font.ToString(), parsed.AsStringIfDefined);
	}

	[Theory]
	[InlineData(null)]
	[InlineData("Consolas, Size=11")]
	[InlineData("{Font Size=11}")]
	[InlineData("{Font Consolas, Size=11")]
	public void FontSpecifierRejectsTextWithoutFamilyOrBraces(string text)
	{
		Assert.Null(PortableFontSpecifier.TryParse(text));
	}

	[Fact]
	public void FontSpecifierWithoutValidSizeIsNotDefined()
	{
		// The family may contain spaces. A size that doesn't parse leaves Size 0, which makes the
		// specifier invalid, so AsStringIfDefined is null.
		var parsed = PortableFontSpecifier.TryParse("{Font Courier New, size = big}").Value;
		Assert.Equal("Courier New", parsed.FontFamily);
		Assert.Equal(0, parsed.Size);
		Assert.False(parsed.IsValid);
		Assert.Null(parsed.AsStringIfDefined);
	}

	[Fact]
	public void FontSpecifierEqualToDefaultBecomesEmpty()
	{
		var font = new PortableFontSpecifier { FontFamily = "Consolas", Size = 11 };
		// A font equal to the default becomes empty (null family), while a different size is kept.
		Assert.Null(font.DefaultIfMatches(font).FontFamily);
		Assert.Equal(12, new PortableFontSpecifier { FontFamily = "Consolas", Size = 12 }.DefaultIfMatches(font).Size);
	}
}
