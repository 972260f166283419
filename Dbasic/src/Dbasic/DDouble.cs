using System ;

namespace Dbasic {
	/// <summary>
	/// Operator '*' support to emulate PowerOf (^) 
	/// </summary>
	public struct DDouble {
		private double d ;
		
		public DDouble(double d) {
			this.d = d ;
		}
		
		/// <summary>
		/// 2 * new DDouble(3) gives 8; DDouble * double still multiplies.
		/// </summary>
		public static double operator * (double a,  DDouble b) {
			return Math.Pow (a, b) ;
		}
		
		public static implicit operator double(DDouble m) { return m.d ; }
	}
}
