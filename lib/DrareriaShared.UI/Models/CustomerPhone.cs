using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class CustomerPhone
    {
        public bool IsPrimary { get; set; }
        public string Label { get; set; }
        public string Masked { get; set; }
        /// <summary>The number shown; the customer detail clears it to mask the number again, so unset it reads <see cref="PhoneFull"/>.</summary>
        public string Number { get => number ?? PhoneFull; set => number = value; }
        private string number;
        public int PhoneId { get; set; }
    

        public string Phone => Number;

        public string Nickname => Label;

        /// <summary>The full number where the list shows it masked.</summary>
        public string PhoneFull { get; set; }
}
}
