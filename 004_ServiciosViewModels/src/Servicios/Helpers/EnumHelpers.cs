/*
 * Turns an enum type into MVC drop-down items. Each item's value is the member's integer and its
 * text is a resource string keyed by the enum's type name and member name.
 */
namespace Servicios.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Resources;
    using System.Web.Mvc;

    public static class EnumHelpers
    {
        public static IEnumerable<SelectListItem> ConvertToSelectList(Type source, ResourceManager resourceManager)
        {
            // Cast<int> requires an int-backed enum; any other underlying type throws when the
            // list is built.
            return Enum.GetValues(source).Cast<int>().Select(value => new SelectListItem
            {
                Text = GetName(source, value, resourceManager),
                Value = value.ToString()
            }).ToList();
        }

        public static SelectList ConvertToSelectList(Type source, int selectedValue, ResourceManager resourceManager)
        {
            var list = ConvertToSelectList(source, resourceManager).ToList();

            return new SelectList(list, "Value", "Text", selectedValue.ToString());
        }

        public static string GetName(Type source, int value, ResourceManager resourceManager)
        {
            // For an enum Color with Red = 2, value 2 looks up the key "Color_Red". A missing
            // resource key gives null text.
            return resourceManager.GetString($"{source.Name}_{Enum.GetName(source, value)}");
        }
    }
}
