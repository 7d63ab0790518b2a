/*
 * Supplies 21 fixed pairs of strings through numbered read-only properties, SkinInfo1 to
 * SkinInfo21. In every pair, the second string is the first string lowercased with a trailing
 * period. For example, "Cb_Office_2013_DarkGray" becomes "cb_office_2013_darkgray.". The class
 * keeps no state, so properties can be read in any order on any instance.
 */
namespace DevExpress.UserSkins {
	public class QcSkins {
		/// <summary>
		/// Does nothing, because every value is a literal built inside its getter and no field
		/// needs setting up.
		/// </summary>
		public QcSkins() {
		}
		/// <summary>
		/// Each read builds and returns a new two-element array, so a caller that changes an
		/// element doesn't alter what the next read returns. A new pair needs both strings to
		/// follow the same lowercase-and-period pattern.
		/// </summary>
		public string[] SkinInfo1 {
			get { return new string[] { "Cb_DevExpress_Style", "cb_devexpress_style." }; }
		}
		public string[] SkinInfo2 {
			get { return new string[] { "Cb_DevExpress_Dark_Style", "cb_devexpress_dark_style." }; }
		}
		public string[] SkinInfo3 {
			get { return new string[] { "Cb_VS_2010", "cb_vs_2010." }; }
		}
		public string[] SkinInfo4 {
			get { return new string[] { "Cb_Office_2010_Blue", "cb_office_2010_blue." }; }
		}
		public string[] SkinInfo5 {
			get { return new string[] { "Cb_Office_2013", "cb_office_2013." }; }
		}
		public string[] SkinInfo6 {
			get { return new string[] { "Cb_Office_2013_DarkGray", "cb_office_2013_darkgray." }; }
		}
		public string[] SkinInfo7 {
			get { return new string[] { "Cb_Office_2013_LightGray", "cb_office_2013_lightgray." }; }
		}
		public string[] SkinInfo8 {
			get { return new string[] { "Cb_Visual_Studio_2013_Blue", "cb_visual_studio_2013_blue." }; }
		}
		public string[] SkinInfo9 {
			get { return new string[] { "Cb_Visual_Studio_2013_Light", "cb_visual_studio_2013_light." }; }
		}
		public string[] SkinInfo10 {
			get { return new string[] { "Cb_Visual_Studio_2013_Dark", "cb_visual_studio_2013_dark." }; }
		}
		public string[] SkinInfo11 {
			get { return new string[] { "Cb_Office_2016_Colorful", "cb_office_2016_colorful." }; }
		}
		public string[] SkinInfo12 {
			get { return new string[] { "Cb_Office_2016_Dark", "cb_office_2016_dark." }; }
		}
		public string[] SkinInfo13 {
			get { return new string[] { "Cb_Office_2016_Black", "cb_office_2016_black." }; }
		}
		public string[] SkinInfo14 {
			get { return new string[] { "Cb_The_Bezier", "cb_the_bezier." }; }
		}
		public string[] SkinInfo15 {
			get { return new string[] { "Cb_WXI", "cb_wxi." }; }
		}
		public string[] SkinInfo16 {
			get { return new string[] { "Cb_Basic", "cb_basic." }; }
		}
		public string[] SkinInfo17 {
			get { return new string[] { "Cb_Office_2019_Colorful", "cb_office_2019_colorful." }; }
		}
		public string[] SkinInfo18 {
			get { return new string[] { "Cb_Office_2019_Black", "cb_office_2019_black." }; }
		}
		public string[] SkinInfo19 {
			get { return new string[] { "Cb_Office_2019_White", "cb_office_2019_white." }; }
		}
		public string[] SkinInfo20 {
			get { return new string[] { "Cb_Office_2019_Dark_Gray", "cb_office_2019_dark_gray." }; }
		}
		/// <summary>
		/// This is the highest-numbered property. Code that reads the properties by number would
		/// stop at 21.
		/// </summary>
		public string[] SkinInfo21 {
			get { return new string[] { "Cb_High_Contrast", "cb_high_contrast." }; }
		}
	}
}
