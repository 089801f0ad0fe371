/*
 * Row model for a point table that holds a point's ID, residual, delta statistics, status and
 * selection flag, and derives display text and colour from Status.
 */
using System;

using System.Windows.Media;

using Proc_Data;



namespace ProcUI

{

	public class PointTableItem

	{

		public Int32 Id { get; set; }

		public Double Residual { get; set; }

		public Double DeltaMean { get; set; }

		public Double DeltaStdDev { get; set; }

		public Proc_Data.PointStatus Status { get; set; }

		public Boolean IsSelected { get; set; }

		

		public String StatusDisplay

		{

			get { return Status.ToString(); }

		}

		

		/// <summary>
		/// Removed points draw red, Forced points draw blue, and every other status draws black.
		/// </summary>
		public Brush StatusColor

		{

			get

			{

				return Status switch

				{

					Proc_Data.PointStatus.Removed => Brushes.Red,

					Proc_Data.PointStatus.Forced => Brushes.Blue,

					_ => Brushes.Black

				};

			}

		}

	}

}
