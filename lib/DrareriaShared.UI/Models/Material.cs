using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace DrareriaShared.UI.Models
{
    public class Material
    {
        public DateTime CreatedAt { get; set; }
        public bool IsActive { get; set; }
        /// <summary>Still offered by the store.</summary>
        public bool IsAvailable => IsActive;
        /// <summary>
        /// Only IsActive is stored; this and IsAvailable are derived from it.
        /// </summary>
        public bool IsInactive => !IsActive;
        public string MaterialId { get; set; }
        /// <summary>The same id as <see cref="MaterialId"/>.</summary>
        public string Id => MaterialId;
        public string Name { get; set; }
        public string Remark { get; set; }
        public int SortOrder { get; set; }
        public string Unit { get; set; }
        public DateTime UpdatedAt { get; set; }
    

        /// <summary>Reads a material as the materials endpoint returns it.</summary>
        public static Material FromJson(JToken token)
        {
            // A null or non-object token gives null, not an empty material.
            if (token == null || token.Type != JTokenType.Object) return null;
            // materialId wins, and id is read only when materialId is absent or null. A missing
            // isActive counts as active, like CustomerTag. Missing dates become DateTime.MinValue
            // because the fields are not nullable.
            return new Material
            {
                MaterialId = (string)token["materialId"] ?? (string)token["id"],
                Name = (string)token["name"],
                Unit = (string)token["unit"],
                SortOrder = (int?)token["sortOrder"] ?? 0,
                IsActive = (bool?)token["isActive"] ?? true,
                Remark = (string)token["remark"],
                CreatedAt = (DateTime?)token["createdAt"] ?? default(DateTime),
                UpdatedAt = (DateTime?)token["updatedAt"] ?? default(DateTime)
            };
        }

        /// <summary>The body that creates or updates this material.</summary>
        public JObject ToCreateJson()
        {
            // Carries no id and no timestamps.
            return new JObject
            {
                ["name"] = Name,
                ["unit"] = Unit,
                ["sortOrder"] = SortOrder,
                ["isActive"] = IsActive,
                ["remark"] = Remark
            };
        }
}
}
