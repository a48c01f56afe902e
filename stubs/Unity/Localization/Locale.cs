// Stand-in for UnityEngine.Localization: Locale and LocaleIdentifier (an IETF code such as "en", "ar").
using System.Globalization;

namespace UnityEngine.Localization
{
    public partial struct LocaleIdentifier
    {
        readonly string m_Code;
        public LocaleIdentifier(string code) { m_Code = code ?? ""; }
        public string Code => m_Code ?? "";
        public CultureInfo CultureInfo
        {
            get { try { return CultureInfo.GetCultureInfo(Code); } catch (CultureNotFoundException) { return null; } }
        }
        public override string ToString() => $"{CultureInfo?.EnglishName ?? "Custom"}({Code})";
    }

    public partial class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            var culture = locale.Identifier.CultureInfo;
            locale.name = culture != null ? $"{culture.EnglishName} ({code})" : code;
            return locale;
        }

        public override string ToString() => name;
    }
}
