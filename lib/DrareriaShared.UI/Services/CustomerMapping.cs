using System;
using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Models;
using Newtonsoft.Json.Linq;

namespace DrareriaShared.UI.Services
{
    /// <summary>Turns the shop client's customer, tag and phone records into the store models.</summary>
    public static class CustomerMapping
    {
        /// <summary>
        /// A customer record as a list row. <paramref name="rowNo"/> is the row's 1-based position
        /// (0 for a single record); a customer created by <paramref name="userNo"/> counts as the
        /// signed-in member's favourite when the record says nothing else.
        /// </summary>
        public static CustomerInfo ToCustomerInfo(JObject c, int rowNo = 0, string userNo = null)
        {
            // A null record gives null, not an empty row.
            if (c == null) return null;
            // A missing or non-array "phones" gives an empty list, and items that are not objects
            // are skipped.
            var phones = (c["phones"] as JArray)?.OfType<JObject>().Select(ToCustomerPhone).ToList() ?? new List<CustomerPhone>();
            // The first phone flagged primary is used, or else the first phone. With no phones,
            // Phone stays null and PhoneId is 0.
            var primary = phones.FirstOrDefault(p => p.IsPrimary) ?? phones.FirstOrDefault();
            var tags = (c["tags"] as JArray)?.OfType<JObject>().Select(ToCustomerTag).ToList() ?? new List<CustomerTag>();
            // The record's own isFavorite wins, even when it is false. The creator check runs only
            // when that field is absent, and an empty userNo never matches.
            string creator = (string)c["createdBy"];
            // Money fields arrive in hundredths and are divided by 100, so a totalBalance of 12345
            // gives 123.45. Missing counts and amounts become 0.
            return new CustomerInfo
            {
                Id = rowNo,
                CustomerId = (string)c["customerId"] ?? (string)c["id"],
                Name = (string)c["name"],
                Nickname = (string)c["nickname"],
                Gender = (string)c["gender"],
                Group = (string)c["group"],
                SourceDetail = (string)c["sourceDetail"],
                Remark = (string)c["remark"],
                Address = (string)c["address"],
                Phone = primary?.Number,
                MaskedPhone = primary?.Masked,
                PhoneId = primary?.PhoneId ?? 0,
                PhoneList = phones,
                Tags = tags,
                IsFavorite = (bool?)c["isFavorite"] ?? (!string.IsNullOrEmpty(userNo) && creator == userNo),
                TotalOrders = (int?)c["totalOrders"] ?? 0,
                FormalOrderCount = (int?)c["formalOrderCount"] ?? 0,
                QuotationOrderCount = (int?)c["quotationOrderCount"] ?? 0,
                TotalBalance = ((long?)c["totalBalance"] ?? 0L) / 100m,
                Debt = ((long?)c["debt"] ?? 0L) / 100m,
                Credit = ((long?)c["credit"] ?? 0L) / 100m,
                CreditAmount = ((long?)c["creditAmount"] ?? 0L) / 100m,
                CreatedAt = (DateTime?)c["createdAt"],
                LastOrderDate = (DateTime?)c["lastOrderDate"],
                LatestOrderTime = (DateTime?)c["latestOrderTime"]
            };
        }

        /// <summary>
        /// A tag without isActive counts as active, and one without isSpecial counts as not
        /// special.
        /// </summary>
        public static CustomerTag ToCustomerTag(this JObject j)
        {
            if (j == null) return null;
            return new CustomerTag
            {
                TagId = (string)j["tagId"] ?? (string)j["id"],
                Name = (string)j["name"],
                Color = (string)j["color"],
                Remark = (string)j["remark"],
                SortOrder = (int?)j["sortOrder"] ?? 0,
                IsActive = (bool?)j["isActive"] ?? true,
                IsSpecial = (bool?)j["isSpecial"] ?? false
            };
        }

        /// <summary>
        /// The id is read from phoneId, then id, then falls back to 0. The number comes from
        /// number, then phone. The primary flag comes from isPrimary, then isDefault.
        /// </summary>
        public static CustomerPhone ToCustomerPhone(this JObject j)
        {
            if (j == null) return null;
            return new CustomerPhone
            {
                PhoneId = (int?)j["phoneId"] ?? (int?)j["id"] ?? 0,
                Number = (string)j["number"] ?? (string)j["phone"],
                PhoneFull = (string)j["phoneFull"],
                Masked = (string)j["masked"],
                Label = (string)j["label"],
                IsPrimary = (bool?)j["isPrimary"] ?? (bool?)j["isDefault"] ?? false
            };
        }
    }
}
