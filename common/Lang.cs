using System.Globalization;
using System.Resources;

namespace uclbrt
{
    // 语言包
    public static class Lang
    {
        private static ResourceManager _resource;
        private static CultureInfo _culture = CultureInfo.CurrentUICulture;

        // 设置语言包资源
        public static void SetResource(ResourceManager resource)
        {
            _resource = resource;
        }

        // 设置语言，如 zh-CN、en-US
        public static void SetLang(string culture)
        {
            // An unknown culture name throws.
            _culture = new CultureInfo(culture);
        }

        // 取当前语言的文本
        public static string GetString(string key)
        {
            // SetResource must come first, or this throws; a key absent from every resource gives
            // null.
            return _resource.GetString(key, _culture);
        }
    }
}
