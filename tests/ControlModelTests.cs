using System.Linq;
using Dravidor.GUI.Portable.Controls.Basic;
using Xunit;

// Model parts of the controls (issue 16) that load without WPF.
public class ControlModelTests
{
	// Job 1: the bottom button bar makes its buttons from "+Default;-Cancel;X" and from the common button flags.
	[Fact]
	public void BottomButtonBarParsesCustomButtons()
	{
		var c = new BottomButtonBar.ControllerImpl();
		c.CreateCustomButtons("+_Save;-Cancel;;Retry");
		Assert.Equal(new[] { "_Save", "Cancel", "Retry" }, c.Buttons.Select(b => b.Text));
		Assert.Equal(new[] { true, false, false }, c.Buttons.Select(b => b.IsDefault));
		Assert.Equal(new[] { false, true, false }, c.Buttons.Select(b => b.IsCancel));
		Assert.Equal(new[] { 0, 1, 2 }, c.Buttons.Select(b => b.ButtonIndex));
		Assert.Equal("Save", c.Buttons[0].AutomationID);

		c.CreateCustomButtons((string)null);
		Assert.Empty(c.Buttons);
	}

	[Fact]
	public void BottomButtonBarMakesCommonButtonsInOrder()
	{
		var c = new BottomButtonBar.ControllerImpl();
		c.CreateCommonButtons(CommonBarButton.Apply | CommonBarButton.Cancel);
		Assert.Equal(new[] { "_Cancel", "_Apply" }, c.Buttons.Select(b => b.Text));
		Assert.Equal(new[] { CommonBarButton.Cancel, CommonBarButton.Apply }, c.Buttons.Select(b => b.Type));
		Assert.True(c.Buttons[0].IsCancel);
		Assert.False(c.Buttons[1].IsDefault);

		c.CreateCommonButtons(CommonBarButton.OKCancelApply);
		Assert.True(c.Buttons[0].IsDefault);
		Assert.Equal(3, c.Buttons.Length);
	}

	class LabelledItem : ILabelledItem
	{
		public string Label { get; set; }
		public bool IsSelected { get; set; }
		public bool IsReadOnly { get; set; }
	}

	[Fact]
	public void BottomButtonBarTakesDefaultAndCancelFromLabelledItems()
	{
		var c = new BottomButtonBar.ControllerImpl();
		var items = new[] { new LabelledItem { Label = "Yes", IsSelected = true }, new LabelledItem { Label = "No", IsReadOnly = true } };
		c.CreateCustomButtons(items);
		Assert.Same(items[1], c.Buttons[1].InnerModel);
		Assert.True(c.Buttons[0].IsDefault && !c.Buttons[0].IsCancel);
		Assert.True(c.Buttons[1].IsCancel && !c.Buttons[1].IsDefault);
	}

	// Job 4: the rules ThrottledFilter/EnumValueFilter hand to the tree: an item matching the text shows with its subtree,
	// a group node shows if something below it matches, HideMatching expands the parents of matches until disposed.
	static LogLevel2 TextRule(TreeNode node, MatchingFilterBase.IFilterMatcher matcher)
		=> ThrottledFilter<ColoredBlocksViewModel>.EvaluateItem(node, matcher == null ? null : item => item.GetAvailability(matcher), LogLevel2.Medium);

	static string Shown(NodeTree tree) => string.Join(",", tree.AllNodes().Where(n => !n.IsDisabled).Select(n => n.Label));

	[Fact]
	public void TreeFilterShowsMatchesWithTheirParentsAndSubtrees()
	{
		var tree = new NodeTree(null);
		TreeNode group = new TreeNode("core"), uart = new ColoredBlocksViewModel("uart0"), spi = new ColoredBlocksViewModel("spi"), flash = new ColoredBlocksViewModel("flash"), gpio = new ColoredBlocksViewModel("gpio");
		group.Children.Add(uart);
		group.Children.Add(spi);
		spi.Children.Add(flash);
		tree.SetRoots(new[] { group, gpio });
		group.IsCollapsed = true;

		var matcher = MatchingFilterBase.CreateMatcher("SPI");
		tree.ApplyRules(n => TextRule(n, matcher));
		Assert.Equal("core,spi,flash", Shown(tree));

		using (tree.HideMatching(n => n is ColoredBlocksViewModel item && ThrottledFilter<ColoredBlocksViewModel>.IsOwnMatch(item.GetAvailability(matcher))))
			Assert.False(group.IsCollapsed);
		Assert.True(group.IsCollapsed);

		tree.ApplyRules(n => TextRule(n, MatchingFilterBase.CreateMatcher("-spi;-gpio")));
		Assert.Equal("core,uart0,spi,flash", Shown(tree));

		tree.ApplyRules(n => TextRule(n, null));
		Assert.Equal("core,uart0,spi,flash,gpio", Shown(tree));
	}

	[Fact]
	public void TreeFilterRulesCombine()
	{
		var tree = new NodeTree(null);
		TreeNode spi = new ColoredBlocksViewModel("spi"), flash = new ColoredBlocksViewModel("spi_flash"), uart = new ColoredBlocksViewModel("uart_spi");
		spi.Children.Add(flash);
		tree.SetRoots(new[] { spi, uart });
		var matcher = MatchingFilterBase.CreateMatcher("spi");

		// A second rule (keyFunc) that hides the "uart" items: both must let a node through.
		tree.ApplyRules(n => TextRule(n, matcher), n => ThrottledFilter<ColoredBlocksViewModel>.EvaluateItem(n, item => item.Label.StartsWith("uart") ? LogLevel2.Low : LogLevel2.None, LogLevel2.Medium));
		Assert.Equal("spi,spi_flash", Shown(tree));

		Assert.False(ThrottledFilter<ColoredBlocksViewModel>.IsOwnMatch(LogLevel2.Medium));
		Assert.False(ThrottledFilter<ColoredBlocksViewModel>.IsOwnMatch(LogLevel2.Low));
		Assert.Equal(LogLevel2.Medium, ThrottledFilter<ColoredBlocksViewModel>.EvaluateItem(new TreeNode("group"), item => LogLevel2.Low, LogLevel2.Medium));
	}
}
