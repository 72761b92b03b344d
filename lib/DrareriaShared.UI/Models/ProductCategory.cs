using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace DrareriaShared.UI.Models
{
    public class ProductCategory
    {
        public string CategoryId { get; set; }
        public string Color { get; set; }
        public string Description { get; set; }
        public List<string> DishRemindersRaw { get; set; } = new List<string>();
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public int ProductCount { get; set; }
        public int SortOrder { get; set; }
    

        /// <summary>The body that creates or updates this category.</summary>
        public JObject ToJson()
        {
            // Null texts go out as empty strings, so every field is always present in the body.
            var json = new JObject
            {
                [JsonKeys.Name] = Name ?? string.Empty,
                [JsonKeys.Description] = Description ?? string.Empty,
                [JsonKeys.Color] = Color ?? string.Empty,
                [JsonKeys.SortOrder] = SortOrder,
                [JsonKeys.Active] = IsActive,
                [JsonKeys.DishReminder] = new JArray(DishRemindersRaw)
            };
            // The id is left out when empty, so a category without one sends no id key.
            if (!string.IsNullOrEmpty(CategoryId)) json[JsonKeys.CategoryId] = CategoryId;
            return json;
        }
}
}
