using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StoreCreateRequest
    {
        public string Address { get; set; }
        public StoreCreateRequestAdvert[] Adverts { get; set; }
        public StoreCreateMode ApplicationMode { get; set; }
        public string AvatarFilePath { get; set; }
        public string AvatarUrl { get; set; }
        public string BrandName { get; set; }
        public string BusinessHours { get; set; }
        public string BusinessId { get; set; }
        public uint Color1 { get; set; }
        public uint Color2 { get; set; }
        public uint Color3 { get; set; }
        public string ContactPhone { get; set; }
        public string ErrorMessage { get; set; }
        public string IndustryType { get; set; }
        public bool IsCreating { get; set; }
        public string LicenseDataUrl { get; set; }
        public string LicensePath { get; set; }
        public string Logo { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string[] Photos { get; set; }
        public string Region { get; set; }
        public string RentalContact { get; set; }
        public string[] RentalContacts { get; set; }
        public string ScaleType { get; set; }
        public string StreetId { get; set; }
        public StoreCreateMode SubmitMode { get; set; }
        public string TemplateId { get; set; }
        public string TenantContact { get; set; }
        public string[] TenantContacts { get; set; }
    }
}
