/*
 * Plain data holder with two settable string properties, CodigoFilial and Filial, and no
 * behaviour.
 */
using System;

namespace BlocoX
{
	public class FiliaisModel
	{
		public String CodigoFilial { get; set; }
		public String Filial       { get; set; }
	}
}
