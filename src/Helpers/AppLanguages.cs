/*
 * Language codes the app accepts; LocalizationService maps any other code to Portuguese.
 */
using System.Collections.Generic;

namespace Resuminator3000.Helpers;

public static class AppLanguages
{
    public static IReadOnlyList<string> All { get; } = ["pt", "en"];
}
