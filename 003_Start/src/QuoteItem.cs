/*
 * Represents one row of a quote table: it holds dimensions in millimetres, a quantity, a unit
 * price and a pricing-mode string, and computes area, perimeter, display text and total price
 * whenever they are read instead of storing them. Each setter raises PropertyChanged for its own
 * name and for every computed property that reads the changed field, so bound cells fetch fresh
 * values. The display unit is static and shared by all rows, and changing it fires
 * NotifyUnitChanged. A row does not subscribe to that event itself; RefreshUnitDisplay raises the
 * unit-dependent notifications for one row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Start
{
    /// <summary>报价表 DataGrid 一行数据，实现 INotifyPropertyChanged 供 WPF 数据绑定使用</summary>
    public class QuoteItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _name = "";
        private string _material = "";
        private bool _materialFuzzy = false;
        private string _remark = "";
        /// <summary>
        /// The default "㎡" selects area-based pricing in TotalPrice.
        /// </summary>
        private string _calcMode = "㎡";
        private string _quoteFactoryName = "";
        private string _quoteFactoryPhone = "";
        private string _quoteFactoryLocation = "";
        private string _quoteFactoryContact = "";
        private bool _loadImage = true;
        private int _priority = 1;

        /// <summary>
        /// All lengths are kept in millimetres whatever DisplayUnit is; converting to cm, m or
        /// metres for pricing happens only when values are read.
        /// </summary>
        private double _widthMm, _heightMm, _perimeterMm, _areaM2, _unitPrice;
        /// <summary>
        /// Quantity starts at 1. TotalAreaM2 treats anything below 1 as 1, but the other pricing
        /// modes multiply by the raw value, so quantity 0 gives a total of 0 there while area mode
        /// still charges one piece.
        /// </summary>
        private int _quantity = 1;
        private bool _isBestPriceRow;

        private static string _displayUnit = "mm";

        // 关联图元（用于高亮等功能）
        public dynamic ShapeRef { get; set; }
        public List<object> ShapeRefs { get; set; } = new List<object>();
        public bool HasProps { get; set; }
        public int Seq        { get; set; }   // 图纸序号
        public string PropKey { get; set; }   // "name|mat|w|h|qty" 用于属性变化检测

    /// <summary>显示单位（mm / cm / m），静态共享，全局一致</summary>
    public static string DisplayUnit
    {
        get => _displayUnit;
        // The event fires after the field is updated, so handlers read the new unit. It fires even
        // when the value is unchanged.
        set { _displayUnit = value; NotifyUnitChanged?.Invoke(); }
    }

    /// <summary>单位变化时通知 UI 刷新（外部订阅，QuoteItem 自身不引用 MainWindow）</summary>
    public static event Action NotifyUnitChanged;

    public string Name       { get => _name;       set { _name       = value; OnPropertyChanged("Name");      } }
        public string Material
        {
            get => _material;
            set { _material = value; OnPropertyChanged("Material"); }
        }
        public bool MaterialFuzzy
        {
            get => _materialFuzzy;
            set { _materialFuzzy = value; OnPropertyChanged("MaterialFuzzy"); }
        }
        public string Remark     { get => _remark;     set { _remark     = value; OnPropertyChanged("Remark");    } }

        public double WidthMm
        {
            get => _widthMm;
            // Width feeds area, total area, effective perimeter, its display string and total
            // price, so all of them are re-notified. PerimeterDisp is raised even when an explicit
            // perimeter makes it independent of width.
            set { _widthMm = value;
                OnPropertyChanged("WidthMm");     OnPropertyChanged("WidthDisp");
                OnPropertyChanged("AreaM2");      OnPropertyChanged("TotalAreaM2");
                OnPropertyChanged("EffectivePerimeterMm");
                OnPropertyChanged("PerimeterDisp");
                OnPropertyChanged("TotalPrice"); }
        }
        public double HeightMm
        {
            get => _heightMm;
            set { _heightMm = value;
                OnPropertyChanged("HeightMm");    OnPropertyChanged("HeightDisp");
                OnPropertyChanged("AreaM2");      OnPropertyChanged("TotalAreaM2");
                OnPropertyChanged("EffectivePerimeterMm");
                OnPropertyChanged("PerimeterDisp");
                OnPropertyChanged("TotalPrice"); }
        }
        public double PerimeterMm
        {
            get => _perimeterMm;
            // An explicit perimeter affects only EffectivePerimeterMm, its display and the "延米"
            // pricing mode, not area.
            set { _perimeterMm = value;
                OnPropertyChanged("PerimeterMm");
                OnPropertyChanged("EffectivePerimeterMm");
                OnPropertyChanged("PerimeterDisp");
                OnPropertyChanged("TotalPrice"); }
        }

        /// <summary>计算用周长（mm）：已设置周长优先，否则 2*(W+H)</summary>
        public double EffectivePerimeterMm => _perimeterMm > 0 ? _perimeterMm : 2 * (_widthMm + _heightMm);

        public double AreaM2
        {
            // Dividing by 1e6 converts mm² to m². For example, 1200 × 800 mm gives 0.96.
            get => _widthMm * _heightMm / 1e6;
            set => _areaM2 = value;
        }
        /// <summary>
        /// Quantity is clamped to at least 1 here. For example, 1000 × 500 mm with quantity 3 gives
        /// 1.5.
        /// </summary>
        public double TotalAreaM2 => _widthMm * _heightMm * Math.Max(1, _quantity) / 1e6;

        public int Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged("Quantity"); OnPropertyChanged("TotalAreaM2"); OnPropertyChanged("TotalPrice"); }
        }

        public string CalcMode
        {
            get => _calcMode;
            set { _calcMode = value; OnPropertyChanged("CalcMode"); OnPropertyChanged("TotalPrice"); }
        }

        public double UnitPrice
        {
            get => _unitPrice;
            set { _unitPrice = value; OnPropertyChanged("UnitPrice"); OnPropertyChanged("TotalPrice"); }
        }
        /// <summary>报价时厂家显示名称（来自记录）</summary>
        public string QuoteFactoryName
        {
            get => _quoteFactoryName;
            // Null is stored as an empty string, so bound text and string operations never see
            // null for the factory fields.
            set { _quoteFactoryName = value ?? ""; OnPropertyChanged("QuoteFactoryName"); }
        }
        public string QuoteFactoryPhone
        {
            get => _quoteFactoryPhone;
            set { _quoteFactoryPhone = value ?? ""; OnPropertyChanged("QuoteFactoryPhone"); }
        }
        public string QuoteFactoryLocation
        {
            get => _quoteFactoryLocation;
            set { _quoteFactoryLocation = value ?? ""; OnPropertyChanged("QuoteFactoryLocation"); }
        }
        public string QuoteFactoryContact
        {
            get => _quoteFactoryContact;
            set { _quoteFactoryContact = value ?? ""; OnPropertyChanged("QuoteFactoryContact"); }
        }
        public bool IsBestPriceRow
        {
            get => _isBestPriceRow;
            set { _isBestPriceRow = value; OnPropertyChanged("IsBestPriceRow"); }
        }
        public bool LoadImage
        {
            get => _loadImage;
            set { _loadImage = value; OnPropertyChanged("LoadImage"); }
        }
        public int Priority
        {
            get => _priority;
            set { _priority = value; OnPropertyChanged("Priority"); }
        }

        /// <summary>显示用字符串，根据 DisplayUnit 格式化</summary>
        public string WidthDisp    => MmToDisp(_widthMm);
        public string HeightDisp   => MmToDisp(_heightMm);
        public string PerimeterDisp=> MmToDisp(EffectivePerimeterMm);

        private static string MmToDisp(double mm)
        {
            // Because the unit is static, every row formats with the same unit, and any
            // unrecognised value falls back to mm. For example, 1234 mm shows as "1234.0",
            // "123.40" or "1.2340".
            switch (_displayUnit)
            {
                case "cm": return (mm / 10.0).ToString("F2");
                case "m":  return (mm / 1000.0).ToString("F4");
                default:   return mm.ToString("F1");
            }
        }

        /// <summary>切换单位时刷新所有行的显示字段</summary>
        public void RefreshUnitDisplay()
        {
            // Only these three strings depend on the display unit, and numeric values stay in mm.
            OnPropertyChanged("WidthDisp");
            OnPropertyChanged("HeightDisp");
            OnPropertyChanged("PerimeterDisp");
        }

        /// <summary>总价（实时计算，不依赖外部传值）</summary>
        public double TotalPrice
        {
            get
            {
                // Mode names must match exactly, and any other string falls through to plain
                // per-piece pricing. All results are rounded to 2 decimals.
                switch (_calcMode)
                {
                    case "平方米": case "㎡":
                        return Math.Round(TotalAreaM2 * _unitPrice, 2);
                    case "周长":
                        // "周长" always uses 2×(W+H) and ignores an explicit PerimeterMm, unlike
                        // "延米". For example, 600 × 400 mm, quantity 2, price 10 gives 2.0 m × 2 ×
                        // 10 = 40.
                        return Math.Round(2 * (_widthMm + _heightMm) / 1000.0 * _quantity * _unitPrice, 2);
                    case "周长延米":
                        // The per-piece perimeter is rounded up to whole metres before multiplying
                        // by quantity. For example, 700 × 350 mm gives 2.1 m, which becomes 3, so
                        // with quantity 2 and price 10 the total is 60.
                        return Math.Round(Math.Ceiling(2 * (_widthMm + _heightMm) / 1000.0) * _quantity * _unitPrice, 2);
                    case "延米":
                        return Math.Round(EffectivePerimeterMm / 1000.0 * _quantity * _unitPrice, 2);
                    case "最长边": case "最长边延米": case "米":
                        return Math.Round(Math.Max(_widthMm, _heightMm) / 1000.0 * _quantity * _unitPrice, 2);
                    case "长边延米":
                        // The longest side is rounded up to whole metres per piece. For example,
                        // 1200 mm becomes 2 m.
                        return Math.Round(Math.Ceiling(Math.Max(_widthMm, _heightMm) / 1000.0) * _quantity * _unitPrice, 2);
                    case "最短边": case "最短边延米":
                        return Math.Round(Math.Min(_widthMm, _heightMm) / 1000.0 * _quantity * _unitPrice, 2);
                    case "宽延米": case "宽":
                        return Math.Round(_widthMm / 1000.0 * _quantity * _unitPrice, 2);
                    case "高延米": case "高":
                        return Math.Round(_heightMm / 1000.0 * _quantity * _unitPrice, 2);
                    default:
                        // Unknown modes charge quantity × unit price with no dimensions involved.
                        return Math.Round(_quantity * _unitPrice, 2);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName would supply the caller's name when no argument is given, but every
        /// call in this class passes an explicit property name.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
