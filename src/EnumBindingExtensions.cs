/*
 * Adapts an IEnumSink to IPrinter by fixing the enum key, so each printed text is reported under
 * that key; a null sink gives a null printer.
 */
using System;

public static class EnumBindingExtensions
{
	public static IPrinter Bind<T>(this IEnumSink<T> sink, T value) where T : Enum
	{
		if (sink == null)
			return null;
		return new EnumBinding<T>(sink, value);
	}

	private class EnumBinding<T> : IPrinter where T : Enum
	{
		private IEnumSink<T> _sink;
		private T _value;

		public EnumBinding(IEnumSink<T> sink, T value)
		{
			_sink = sink;
			_value = value;
		}

		public void Print(string text)
		{
			_sink.Report(_value, text);
		}
	}
}
