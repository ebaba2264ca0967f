using System;
using System.IO;
using System.Reflection;
using Dravidor.GUI.Portable.Dialogs;
using Xunit;

// Error reports: the request MessageBoxService.ReportError shows. The box itself, and Show with its
// Showing hook, name WPF windows, which the runtime can't load here; the request and its details are plain code.
public class MessageBoxTests
{
	[Fact]
	public void AnErrorReportShowsTheInnerErrorAndItsReportAsDetails()
	{
		var request = new MessageBoxRequest.ExceptionMessageRequest(new TargetInvocationException(new IOException("disk full")));

		// The TargetInvocationException wrapper is removed, so the message is the inner one's.
		Assert.Equal(("disk full", Month.January, CommonMessageBoxImageType.Error), (request.Message, request.buttons, request.imageType));
		Assert.Equal("Show exception details", request.DetailsLinkText);
		var details = request.DetailsProvider(new MessageBoxService(null));
		// The details are the report of the inner exception, with its type and message.
		Assert.Contains("IOException", details);
		Assert.Contains("disk full", details);
	}

	[Theory]
	[InlineData("Could not save: {0}", "Could not save: disk full")]
	[InlineData("Bad {1} format", "disk full")]	// a format it can't fill shows the plain message
	public void AFormatWrapsTheMessage(string format, string expected)
	{
		Assert.Equal(expected, new MessageBoxRequest.ExceptionMessageRequest(new IOException("disk full"), format).Message);
	}
}
