using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StoreCreateRequest : ObservableObject
    {
        public string Address { get; set; }
        public StoreCreateRequestAdvert[] Adverts { get; set; }
        /// <summary>
        /// ApplicationMode and SubmitMode are separate fields, and both default to SelfApplication.
        /// </summary>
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
        private string _errorMessage;
        /// <summary>
        /// Only ErrorMessage and LicensePath raise PropertyChanged; every other property,
        /// IsCreating included, changes without a notification.
        /// </summary>
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
        public string IndustryType { get; set; }
        public bool IsCreating { get; set; }
        public string LicenseDataUrl { get; set; }
        private string _licensePath;
        public string LicensePath { get => _licensePath; set => SetProperty(ref _licensePath, value); }
        public string Logo { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        /// <summary>
        /// The array properties start null, unlike the lists in the other models.
        /// </summary>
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
