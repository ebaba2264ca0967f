/*
 * Maps objects, usually enum values, to presentation rules that carry an image or an animation. A
 * type can have a decoder that turns a value into image bytes, which are decoded to a bitmap and
 * cached per integer value. A type can also have a rule set built from its public static fields.
 * Each nonzero field there holds a settable string naming an image path, optionally with a
 * {first-last} frame range. Rule sets are registered under paths in a virtual folder tree that is
 * loaded from, and saved to, a SettingsDocument. Types marked with SettingAttribute get their rule
 * set lazily on first lookup, and LookupRule tries decoders before rule sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using MeldeTia.Collections;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.RuleBased;
using System.Text.RegularExpressions;
using System.IO;

public class PresentationRuleResolver : IRuleLookup
{
    private SettingsDocument mDocument;
    public const string UndefinedValue = "UNDEFINED";
    private IImageProvider mIconResolver;

    /// <summary>
    /// Null is cached for types without SettingAttribute, so the attribute is read only once per
    /// type.
    /// </summary>
    private StaticFieldRuleSet GetRuleSet(Type type)
    {
        if (!mRuleSets.TryGetValue(type, out var ruleSet))
        {
            var settingAttr = type.GetCustomAttributes(typeof(SettingAttribute), true)?.FirstOrDefault() as SettingAttribute;
            if (settingAttr != null)
                ruleSet = CreateRuleSet(type, settingAttr.Label, settingAttr.Priority);
            mRuleSets[type] = ruleSet;
        }
        return ruleSet;
    }

    public void RegisterTypeRules(Type type, string path, int size)
    {
        CreateRuleSet(type, path, size);
    }

    private StaticFieldRuleSet CreateRuleSet(Type type, string path, int size)
    {
        var ruleSet = new StaticFieldRuleSet(type, size);
        // The rule set is cached before it is registered in the tree under the Strict conflict
        // policy.
        mRoot.RegisterVirtualEntry(path, mRuleSets[type] = ruleSet, VirtualFolder.ConflictPolicy.Strict);
        // Saved settings are loaded only when a document is attached and its folder matches the
        // whole path. A partial match (matchedLength shorter than the path) loads nothing.
        if (mDocument != null)
        {
            var folder = mDocument.Root.FindItemByPath<VirtualFolder>(path, out int matchedLength);
            if (folder != null && matchedLength == path.Length)
                ChunkHostBase.SubtreeSync.LoadNode(mDocument, ruleSet, folder, new SettingsDocument.SettingLinkResolver(mDocument), ChunkHostBase.CreateDefaultSerializer());
        }
        return ruleSet;
    }

    /// <summary>
    /// Builds a new document and saves the entire rule tree into it.
    /// </summary>
    public SettingsDocument CreateHostTree()
    {
        SettingsDocument res = new SettingsDocument(false);
        ChunkHostBase.SubtreeSync.SaveTree(res.Root, mRoot, null, ChunkHostBase.CreateDefaultSerializer());
        return res;
    }

    public void AttachIconResolver(IImageProvider resolver)
    {
        // Attaching the same resolver again is allowed; attaching a different one throws.
        if (mIconResolver != null && mIconResolver != resolver)
            throw new Exception("Icon resolver already attached");
        mIconResolver = resolver;
    }

    /// <summary>
    /// True when any rule set has a field whose value is empty or still UndefinedValue.
    /// </summary>
    public bool HasRules => mRuleSets.Values.Any(r => r != null && r.HasEmptyEntry);

    public void AttachHost(SettingsDocument document)
    {
        // The document is remembered so that rule sets created later load their own folder from
        // it.
        mDocument = document;
        ChunkHostBase.SubtreeSync.LoadTree(document, mRoot, document.Root, new SettingsDocument.SettingLinkResolver(document), ChunkHostBase.CreateDefaultSerializer());
    }

    public PresentationRule LookupRule(object item)
    {
        var type = item?.GetType();
        if (type == null)
            return null;
        // Decoders take priority over rule sets. The null-conditional call skips Convert.ToInt32
        // entirely when the type has no rule set.
        if (mDecoders.Count > 0 && mDecoders.TryGetValue(type, out var decoder))
            return decoder.GetRule(item);
        return GetRuleSet(type)?.ResolveImage(Convert.ToInt32(item), mIconResolver);
    }

    public void RegisterEnumImageConverter<T>(Func<T, byte[]> func, int size) where T : struct, Enum
    {
        // The wrapper returns null for objects that are not T, so the decoder stores a rule
        // without an image for them.
        mDecoders.GetOrInsert(typeof(T), t => new ImageDecoder(o =>
            {
                if (o is T)
                {
                    T tValue = (T)o;
                    return func(tValue);
                }
                return null;
            }, size));
    }

    public void RegisterTypeImageConverter(Type type, Func<object, byte[]> func, int size)
    {
        mDecoders.GetOrInsert(type, t => new ImageDecoder(o =>
            {
                // Only the exact type matches; instances of subclasses yield null.
                if (o?.GetType() == type)
                {
                    return func(o);
                }
                return null;
            }, size));
    }

    public ImageSize GetIcon(object item) => GetImageInfo(item); // the name ContextMenuBuilder uses

    /// <summary>
    /// A null item gives default(ImageSize). An item with no rule gives an ImageSize with a null
    /// image and a null size.
    /// </summary>
    public ImageSize GetImageInfo(object item)
    {
        if (item == null)
            return default(ImageSize);
        var rule = LookupRule(item);
        return new ImageSize(rule?.Image, rule?.ForcedImageSize);
    }

    private VirtualFolder mRoot = new VirtualFolder(null);
    /// <summary>
    /// Holds a null value for types that were looked up but have no SettingAttribute.
    /// </summary>
    private Dictionary<Type, StaticFieldRuleSet> mRuleSets = new Dictionary<Type, StaticFieldRuleSet>();
    private Dictionary<Type, ImageDecoder> mDecoders = new Dictionary<Type, ImageDecoder>();

    public PresentationRuleResolver()
    {
    }

    public class StaticFieldRuleSet : NodeBase2
    {
        private readonly Type mType;
        private readonly int mIconSize;

        public bool HasEmptyEntry => mEntries.Any(e => e?.IsUndefined ?? false);

        /// <summary>
        /// Entries are indexed by the integer value of their field.
        /// </summary>
        CompactArray<FieldImageEntry> mEntries = new CompactArray<FieldImageEntry>(1024, 4, 3);

        public StaticFieldRuleSet(Type type, int iconSize)
        {
            mType = type;
            mIconSize = iconSize;
            foreach (var field in mType.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
            {
                // Enum fields convert to their underlying value. A field with value 0 gets no
                // entry, and a later field with the same value replaces the earlier entry.
                var value = Convert.ToInt32(field.GetValue(null));
                if (value != 0)
                    mEntries.ProvideSlot(value) = new FieldImageEntry(this, field);
            }
        }

        public override IEnumerable<INamedItem> GetChildren()
        {
            return mEntries.WhereNotNullArray();
        }

        public PresentationRule ResolveImage(int index, IImageProvider iconResolver)
        {
            // An index with no entry yields null.
            return mEntries?.TryGet(index)?.BuildRule(iconResolver, mIconSize);
        }

        private class FieldImageEntry : IValueHolder2<string>, IComponentModel, INamedItem
        {
            readonly System.Reflection.FieldInfo mFieldInfo;
            private PresentationRule mRule;

            /// <summary>
            /// Stays UndefinedValue until settings loading or an editor assigns a path.
            /// </summary>
            private string mValue = UndefinedValue;

            public FieldImageEntry(StaticFieldRuleSet owner, System.Reflection.FieldInfo field)
            {
                mFieldInfo = field;
            }

            public string Name => mFieldInfo.Name;

            public string Value { get => mValue; set => mValue = value; }

            public bool IsUndefined => string.IsNullOrEmpty(Value) || Value == UndefinedValue;

            /// <summary>
            /// The first rule built is cached. Later changes to Value, or a different resolver or
            /// size, do not rebuild it.
            /// </summary>
            public PresentationRule BuildRule(IImageProvider iconResolver, int forcedImageSize)
            {
                if (IsUndefined)
                    return null;
                if (mRule == null)
                {
                    if (Value.Contains("{"))
                    {
                        // For "spin{1-3}.png", path1 is "spin", first is 1, last is 3 and path2 is
                        // ".png", so the frames are spin1.png, spin2.png and spin3.png. Only the
                        // first brace range is used.
                        Regex r = new Regex(@"^(.*?)(\{(\d+)-(\d+)\})(.*?)$");
                        var m = r.Match(Value);
                        if (m.Success)
                        {
                            string path1 = m.Groups[1].Value;
                            int first = int.Parse(m.Groups[3].Value);
                            int last = int.Parse(m.Groups[4].Value);
                            string path2 = m.Groups[5].Value;

                            AnimatedImageCollection animation = new AnimatedImageCollection { Interval = 200 };
                            // When first is greater than last no frames are added. Images the
                            // resolver does not return are skipped, and the animation rule gets no
                            // ForcedImageSize.
                            for (int i = first; i <= last; i++)
                            {
                                string path = string.Format("{0}{1}{2}", path1, i, path2);
                                var image = iconResolver?.GetImage(path);
                                if (image != null)
                                    animation.Images.Add(image);
                            }
                            mRule = new PresentationRule() { Animation = animation };
                        }
                    }

                    // Used when there is no brace or the pattern does not match; the whole Value
                    // is then treated as a single image path.
                    if (mRule == null)
                    {
                        var image = iconResolver?.GetImage(Value);
                        // The image is null when there is no resolver or the path is not found.
                        // The rule is still cached, so attaching a resolver later does not retry.
                        mRule = new PresentationRule { Image = image, ForcedImageSize = forcedImageSize };
                    }
                }
                return mRule;
            }
        }
    }

    private class ImageDecoder
    {
        private Func<object, byte[]> mFactory;
        private int mSize;
        CompactArray<PresentationRule> mImages = new CompactArray<PresentationRule>(1024, 4, 3);

        public ImageDecoder(Func<object, byte[]> factory, int size)
        {
            mFactory = factory;
            mSize = size;
        }

        public PresentationRule GetRule(object o)
        {
            // The cache is keyed by integer value, so distinct objects with the same value share
            // one rule.
            int index = Convert.ToInt32(o);
            // A rule is stored even when the factory returns null or throws, so the factory runs
            // at most once per value.
            if (mImages.TryGet(index) == null && o != null)
            {
                var rule = new PresentationRule();

                // Any exception from the factory or from decoding is swallowed, and the rule is
                // left without an image.
                try
                {
                    var data = mFactory(o);
                    if (data != null)
                    {
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        MemoryStream ms = new MemoryStream(data);
                        image.StreamSource = ms;
                        image.EndInit();
                        rule.Image = image;
                        rule.ForcedImageSize = mSize;
                    }
                }
                catch
                {
                }

                mImages.ProvideSlot(index) = rule;
            }
            return mImages[index];
        }
    }
}
