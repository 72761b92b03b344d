/*
 * Wraps one NamingSegment model as a row of the naming layout editor, and reads and writes most
 * values straight through to that model. Setters compare first and raise a change only when the
 * stored value really changes. Kind flags come from Model.Kind and Model.Builtin and decide which
 * editors a row offers. The decimals and sequence-digit properties turn the model's integers into
 * and out of short display labels. NamingTemplatePickRow pairs a template with a pick flag that
 * starts out true.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using LordaFen.Utils.Naming;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 编排行：一段一行，勾选=包含，*=PerRun。
    /// 产品/材料段的名称为内建显示名（只读）；自定义段名称可改。
    /// </summary>
    public sealed class NamingSegmentViewModel : ViewModelBase
    {
        private NamingSegment model = null ; 
        /// <summary>
        /// View-only state kept outside the model, so it is not written back with the segment and
        /// only changes when a caller sets IsDuplicate.
        /// </summary>
        private bool isDuplicate = false ; 

        public NamingSegmentViewModel(NamingSegment model)
        {
            // A null model is replaced by NamingSegment.Custom built from two empty strings, so
            // every getter below can dereference Model without a null check.
            Model = model ?? NamingSegment.Custom(string . Empty , string . Empty); 
        }

        public NamingSegment Model { get { return model; } private set {model = value ; } } 

        /// <summary>自定义段：名字与值都可手填；非自定义段为内建项</summary>
        public bool IsCustom { get { return Model . Kind == NamingSegmentKind . Custom; } }
        public bool IsBuiltin { get { return !IsCustom ; } }

        /// <summary>
        /// This and the next three flags are true only for Builtin kind, so a custom segment never
        /// counts as size, sequence, product or material whatever Model.Builtin holds.
        /// </summary>
        public bool IsSize { get { return Model . Kind == NamingSegmentKind . Builtin && Model . Builtin == NamingBuiltinKind . Size ; } } 
        public bool IsSequence { get { return Model . Kind == NamingSegmentKind . Builtin && Model . Builtin == NamingBuiltinKind . Sequence ; } } 
        public bool IsProduct { get { return Model . Kind == NamingSegmentKind . Builtin && Model . Builtin == NamingBuiltinKind . Product ; } } 
        public bool IsMaterial { get { return Model . Kind == NamingSegmentKind . Builtin && Model . Builtin == NamingBuiltinKind . Material ; } } 
        public bool IsInfo { get { return IsProduct || IsMaterial ; } }  //产品/材料段

        /// <summary>可删段：自定义 + 产品/材料信息段（其余内建段不可删）</summary>
        public bool CanDelete { get { return IsCustom || IsInfo ; } }

        /// <summary>编排表显示的段名（自定义=Name；内建=DisplayName，只读）</summary>
        public string Name
        {
            // The getter picks the source by comparing against Builtin, while the setter checks
            // IsCustom.
            get { return Model . Kind == NamingSegmentKind . Builtin ? Model . DisplayName : Model . Name ; }
            set
            {
                // Writes to a non-custom row are dropped silently, and writing the same name again
                // raises no change event.
                if (!IsCustom || Model . Name == value) return ;
                Model . Name = value ;
                RaisePropertyChanged("Name");
            }
        }
        /// <summary>段名可直编（仅自定义段）</summary>
        public bool IsNameEditable { get { return IsCustom ; } }

        /// <summary>大类小标（自定义=“自定义”，内建段=“信息”）</summary>
        public string Badge { get { return IsBuiltin ? "信息" : "自定义" ; } }

        /// <summary>勾选 = 该段写入文件名</summary>
        public bool Enabled
        {
            get { return Model . Enabled; }
            // Compare, then write, then notify: assigning the current value leaves the model
            // untouched and fires nothing.
            set { if (Model . Enabled == value) return; Model . Enabled = value; RaisePropertyChanged("Enabled"); }
        }

        /// <summary>段值</summary>
        public string Value
        {
            get { return Model . Value; }
            set { if (Model . Value == value) return; Model . Value = value; RaisePropertyChanged("Value"); }
        }

        /// <summary>候选值下拉（仅自定义段有意义）</summary>
        public IList<string> Options { get { return Model . Options; } }
        /// <summary>
        /// A null list and an empty list both count as having no options.
        /// </summary>
        public bool HasOptions { get { return Model . Options != null && Model . Options . Count > 0; } }

        /// <summary>设置候选值（规范化后写模型并刷新）</summary>
        public void SetOptions(IEnumerable<string> options)
        {
            // The options are normalized by NamingSegment.NormalizeOptions before they are stored.
            Model . Options = NamingSegment . NormalizeOptions(options);
            // HasOptions, CanPickValue and CanTypeValue are computed getters with no events of
            // their own, so they are raised here to make bindings read them again.
            RaisePropertyChanged("Options"); RaisePropertyChanged("HasOptions");
            RaisePropertyChanged("CanPickValue"); RaisePropertyChanged("CanTypeValue");
        }

        /// <summary>可选下拉选值（自定义段已配候选值）</summary>
        public bool CanPickValue { get { return IsCustom && HasOptions ; } }
        /// <summary>可手输自定义值（自定义段无候选值）</summary>
        public bool CanTypeValue { get { return IsCustom && ! HasOptions ; } }

        /// <summary>★：为 true 时每次保存都重新询问取值</summary>
        public bool PerRun
        {
            get { return Model . PerRun; }
            // Besides PerRun itself, this also raises the value-editing flags so bound controls
            // re-query them.
            set { if (Model . PerRun == value) return; Model . PerRun = value; RaisePropertyChanged("PerRun"); RaisePropertyChanged("CanEditValue");
                  RaisePropertyChanged("CanPickValue"); RaisePropertyChanged("CanTypeValue"); } 
        }

        /// <summary>值可编辑（仅自定义段）</summary>
        public bool CanEditValue { get { return IsCustom ; } }

        public bool IsDuplicate
        {
            get { return isDuplicate; }
            set { if (isDuplicate == value) return; isDuplicate = value; RaisePropertyChanged("IsDuplicate"); }
        }

        /// <summary>尺寸单位候选（规范封闭集）</summary>
        public IList<string> UnitOptions { get { return FileNameBuilder . UnitOptions ; } }

        /// <summary>尺寸单位（规范化后显示）</summary>
        public string Unit
        {
            // The getter shows FileNameBuilder.NormalizeUnit of the stored text, but the setter
            // stores and compares the raw value, so two spellings that normalize alike still count
            // as a change.
            get { return FileNameBuilder . NormalizeUnit(Model . Unit) ; }
            set { if (Model . Unit == value) return ; Model . Unit = value; RaisePropertyChanged("Unit"); } 
        }

        /// <summary>小数位数候选（显示标签）</summary> 
        public IList<string> DecimalOptions { get { return new List<string > (new[] { "0" , "1" , "2" }); } } 

        /// <summary>小数位数（显示标签：0/1/2，非法 → 1）</summary>
        public string Decimals
        {
            get
            {
                int d = Model . Decimals;
                // Any value of 0 or below shows as "0", 1 shows as "1", and anything above 1 shows
                // as "2"; for example, a model value of 5 displays "2".
                return d <= 0 ? "0" : ( d == 1 ? "1" : "2" ) ; 
            }
            set
            {
                // Only "0" and "2" are recognized, and every other label, including null, stores
                // 1.
                int d = value == "0" ? 0 : value == "2" ? 2 : 1 ;
                if (Model . Decimals == d) return ;
                Model . Decimals = d; RaisePropertyChanged("Decimals"); 
            }
        }

        /// <summary>序号位数候选（显示标签）</summary> 
        public IList<string> SequenceDigitOptions { get { return new List<string > (new[] { "1位" , "2位" , "3位" , "4位" }); } } 

        /// <summary>序号位数（显示标签：N位，非法/≤0 → 3）</summary>
        public string SequenceDigits
        {
            // The digit count is shown as the number plus 位, so 3 becomes "3位".
            get { return Model . SequenceDigits + "位" ; }
            set
            {
                // "4位" parses to 4, while "abc" returns -1 and "0位" returns 0; both of those fall
                // back to 3 on the next line.
                int v = ParseCount(value);
                if (v < 1) v = 3;
                if ( Model . SequenceDigits == v) return ;
                Model . SequenceDigits = v; RaisePropertyChanged("SequenceDigits"); 
            }
        }

        /// <summary>起始序号（负数 → 0）</summary>
        public int SequenceStart
        {
            get { return Model . SequenceStart; }
            set
            {
                // A negative start is clamped to 0 before the compare, so setting -5 when 0 is
                // already stored raises nothing.
                int v = value < 0 ? 0 : value;
                if (Model . SequenceStart == v) return ;
                Model . SequenceStart = v; RaisePropertyChanged("SequenceStart"); 
            }
        }

        /// <summary>"N位" 标签 → 数值；非法 → -1（由调用方回填为 3）</summary>
        private static int ParseCount(string tag)
        {
            if ( string . IsNullOrEmpty(tag)) return -1 ; 
            int i = 0 ; 
            while ( i < tag . Length && tag[i] >= '0' && tag[i] <= '9' ) i++ ;  //取前导数字
            if ( i == 0) return -1 ; 
            int v ; 
            // TryParse also catches a digit run too long for int and returns -1 instead of
            // throwing.
            return int . TryParse(tag . Substring(0 , i) , out v) ? v : -1 ; 
        }
    }

    /// <summary>
    /// 选择命名方案弹窗里的"使用方案"表格子项：模板名 + 是否纳入当前订单可选清单。
    /// </summary>
    public sealed class NamingTemplatePickRow : ViewModelBase
    {
        private NamingTemplate template = null ; 
        private bool isPicked = false ; 

        public NamingTemplatePickRow(NamingTemplate template)
        {
            Template = template;
            // The backing field is set directly, so construction raises no IsPicked change.
            isPicked = true ;  //默认纳入可选清单
        }

        public NamingTemplate Template { get { return template; } private set {template = value ; } } 
        /// <summary>
        /// A null template gives an empty name instead of throwing.
        /// </summary>
        public string Name { get { return Template != null ? Template.Name : string.Empty; } }

        /// <summary>是否纳入当前订单可选命名方案清单</summary>
        public bool IsPicked
        {
            get { return isPicked; }
            set { if (isPicked == value) return; isPicked = value; RaisePropertyChanged("IsPicked"); }
        }
    }
}
