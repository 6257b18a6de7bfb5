/*
 * Maps two-letter country codes to a flag emoji, an upper-cased code and a Chinese display name
 * for UI labels. Each lookup returns a fixed placeholder for null or empty input, and the flag and
 * name lookups also fall back for codes missing from the tables.
 */
using System.Collections.Generic;

namespace ElsaVo.App.Helpers;

public static class CountryFlags
{
    /// <summary>
    /// Both tables hold the same 23 codes, and the OrdinalIgnoreCase comparer lets "jp" and "JP"
    /// reach the same entry.
    /// </summary>
    private static readonly Dictionary<string, string> Flags = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["CN"] = "🇨🇳", ["HK"] = "🇭🇰", ["TW"] = "🇹🇼", ["JP"] = "🇯🇵",
        ["KR"] = "🇰🇷", ["US"] = "🇺🇸", ["GB"] = "🇬🇧", ["SG"] = "🇸🇬",
        ["DE"] = "🇩🇪", ["FR"] = "🇫🇷", ["AU"] = "🇦🇺", ["CA"] = "🇨🇦",
        ["IN"] = "🇮🇳", ["BR"] = "🇧🇷", ["RU"] = "🇷🇺", ["NL"] = "🇳🇱",
        ["ID"] = "🇮🇩", ["TH"] = "🇹🇭", ["VN"] = "🇻🇳", ["PH"] = "🇵🇭",
        ["MY"] = "🇲🇾", ["AE"] = "🇦🇪", ["TR"] = "🇹🇷",
    };

    private static readonly Dictionary<string, string> CountryNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["CN"] = "中国", ["HK"] = "香港", ["TW"] = "台湾", ["JP"] = "日本",
        ["KR"] = "韩国", ["US"] = "美国", ["GB"] = "英国", ["SG"] = "新加坡",
        ["DE"] = "德国", ["FR"] = "法国", ["AU"] = "澳大利亚", ["CA"] = "加拿大",
        ["IN"] = "印度", ["BR"] = "巴西", ["RU"] = "俄罗斯", ["NL"] = "荷兰",
        ["ID"] = "印尼", ["TH"] = "泰国", ["VN"] = "越南", ["PH"] = "菲律宾",
        ["MY"] = "马来西亚", ["AE"] = "阿联酋", ["TR"] = "土耳其",
    };

    public static string GetFlag(string? countryCode)
    {
        if (string.IsNullOrEmpty(countryCode)) return "🌐";
        // An unknown code such as "XX" also gets the globe, so callers never receive null.
        return Flags.TryGetValue(countryCode, out var flag) ? flag : "🌐";
    }

    public static string GetCountryCode(string? countryCode)
    {
        return string.IsNullOrEmpty(countryCode) ? "--" : countryCode.ToUpper();
    }

    public static string GetCountryName(string? countryCode)
    {
        if (string.IsNullOrEmpty(countryCode)) return "未知";
        // An unknown code is returned exactly as passed, not upper-cased, so "xx" stays "xx".
        return CountryNames.TryGetValue(countryCode, out var name) ? name : countryCode;
    }
}
