/*
 * One selectable entry in a list of image sizes, with a value, a display label, an optional
 * description and a position index. Among its properties, only IsSelected raises change
 * notifications through MvvmLight's ViewModelBase, so a binding sees selection changes but not
 * later edits to the others.
 */
using GalaSoft.MvvmLight;
using System;

namespace LordaFen.Common.Models
{
    public class AiImageSizeOption : ViewModelBase
    {
        public AiImageSizeOption()
        { }

        /// <summary>
        /// Sets only value and label. Index stays 0, Description stays null and IsSelected stays
        /// false.
        /// </summary>
        public AiImageSizeOption(string value, string label)
        {
            this.value = value;
            this.label = label;
        }

        private bool isSelected;
        private int index;
        private string label;
        private string description;
        private string value;

        public int Index
        {
            get
            {
                return index;
            }

            set
            {
                index = value;
            }
        }

        public string Label
        {
            get
            {
                return label;
            }

            set
            {
                label = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }

            set
            {
                description = value;
            }
        }

        public string Value
        {
            get
            {
                return value;
            }

            set
            {
                // The this. prefix is needed because the setter's implicit parameter is also
                // called value and would otherwise hide the field.
                this.value = value;
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                // The equality check means that assigning the current state again raises no
                // PropertyChanged event.
                if(isSelected != value)
                {
                    isSelected = value;

                    base.RaisePropertyChanged(nameof(IsSelected));
                }
            }
        }
    }
}
