/*
 * Wraps any value as an IEditorHost2 through a private generic class. That class reports no layout
 * flags, exposes the value for color mapping, and offers a settable slot where a presenter can
 * cache its own data.
 */
using System;

public static class PresenterFactory
{
    public static IEditorHost2 Wrap<T>(T value)
    {
        return new PresentedValue<T>(value);
    }

    private class PresentedValue<T> : IEditorHost2
    {
        private T _value;
        private object _presenterCache;

        public PresentedValue(T value)
        {
            _value = value;
        }

        public LayoutFlags Flags
        {
            get { return LayoutFlags.None; }
        }

        public object RawValueForColorMapping
        {
            get { return _value; }
        }

        public object PresenterCache
        {
            get { return _presenterCache; }
            set { _presenterCache = value; }
        }
    }
}
