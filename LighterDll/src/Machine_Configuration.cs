namespace LighterDll {
	/// <summary>
	/// Holds one set of machine settings in plain fields. The constructor assigns all ten fields,
	/// so a new instance starts with an empty Template and its own camera objects rather than
	/// nulls. Every setter stores its value as given, with no range or null check.
	/// </summary>
	public class Machine_Configuration {
		private string _Template;
		private Sources _Source;
		private bool _LaserFront;
		private bool _LaserRear;
		private bool _Olographic;
		private CLIMLI _CLI_MLI;
		private Side _Olo_Front_Rear;
		private int _Horizontal_shift;
		private Autopositioning _Autopositioning;
		private OCR _OCR;

		#region Public enumerators

		/// <summary>
		/// Members take the implicit values 0, 1 and 2, so Internal is also the type's default; the
		/// constructor still picks it explicitly.
		/// </summary>
		public enum Sources {
			Internal, External, Integrated_Printer
		}

		public enum CLIMLI {
			CLI, MLI
		}

		public enum Side {
			Front, Rear
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Defaults: both laser sides on, Olographic off, Olographic_Field CLI, Olo_Side Front,
		/// layout source Internal.
		/// </summary>
		public Machine_Configuration() {
			this._Template = "";
			this._Source = Sources.Internal;
			this._LaserFront = true;
			this._LaserRear = true;
			this._Olographic = false;
			this._CLI_MLI = CLIMLI.CLI;
			this._Olo_Front_Rear = Side.Front;
			// A fresh configuration applies no horizontal shift until CLI_Horizontal_Shift is set.
			this._Horizontal_shift = 0;
			// Each configuration gets its own Autopositioning and OCR objects, so two
			// configurations built by this constructor never share camera settings.
			this._Autopositioning = new Autopositioning();
			this._OCR = new OCR();
		}

		/// <summary>
		/// The getter returns the held object itself, so changing its properties changes this
		/// configuration. After a set, the caller's object is shared, and a null is stored as
		/// given.
		/// </summary>
		public OCR Camera_OCR {
			get { return this._OCR; }
			set { this._OCR = value; }
		}
		
		public Autopositioning Camera_Autopositioning {
			get { return this._Autopositioning; }
			set { this._Autopositioning = value; }
		}

		/// <summary>
		/// Accepts any int, negatives included. No unit or limit is enforced here.
		/// </summary>
		public int CLI_Horizontal_Shift {
			get { return this._Horizontal_shift; }
			set { this._Horizontal_shift = value; }
		}

		public Machine_Configuration.Side Olo_Side {
			get { return this._Olo_Front_Rear; }
			set { this._Olo_Front_Rear = value; }
		}

		/// <summary>
		/// Olographic_Field and Olo_Side keep their values whether Olographic is true or false;
		/// nothing in this class ties them together.
		/// </summary>
		public Machine_Configuration.CLIMLI Olographic_Field {
			get { return this._CLI_MLI; }
			set { this._CLI_MLI = value; }
		}

		public bool Olographic {
			get { return this._Olographic; }
			set { this._Olographic = value; }
		}

		public bool Laser_Front {
			get { return this._LaserFront; }
			set { this._LaserFront = value; }
		}

		public bool Laser_Rear {
			get { return this._LaserRear; }
			set { this._LaserRear = value; }
		}

		public string Template {
			get { return this._Template; }
			set { this._Template = value; }
		}

		public Machine_Configuration.Sources Layout_Sources {
			get { return this._Source; }
			set { this._Source = value; }
		}
		#endregion

		/// <summary>
		/// Front and rear each carry an XY flag, an inspection number and an inspection name, and
		/// all six values are independent of one another.
		/// </summary>
		public class Autopositioning {
			private bool _XY_Front;
			private bool _XY_Rear;
			private Inspection_Number _Num_Ins_Front;
			private Inspection_Number _Num_Ins_Rear;
			private string _Name_Ins_Front;
			private string _Name_Ins_Rear;
			/// <summary>
			/// Numbering starts at 1 and no member equals 0, so default(Inspection_Number) is an
			/// unnamed 0. The constructor sets Insp1 so a new object holds a named value. C# does
			/// not check enum casts, so (Inspection_Number)13 would still be stored by the setters.
			/// </summary>
			public enum Inspection_Number {
				Insp1 = 1,
				Insp2 = 2,
				Insp3 = 3,
				Insp4 = 4,
				Insp5 = 5,
				Insp6 = 6,
				Insp7 = 7,
				Insp8 = 8,
				Insp9 = 9,
				Insp10 = 10,
				Insp11 = 11,
				Insp12 = 12
			}

			public Autopositioning() {
				this._XY_Front = false;
				this._XY_Rear = false;
				this._Num_Ins_Front = Inspection_Number.Insp1;
				this._Num_Ins_Rear = Inspection_Number.Insp1;
				this._Name_Ins_Front = "";
				this._Name_Ins_Rear = "";
			}

			public string XY_Inspection_Rear_Name {
				get { return this._Name_Ins_Rear; }
				set { this._Name_Ins_Rear = value; }
			}
			public string XY_Inspection_Front_Name {
				get { return this._Name_Ins_Front; }
				set { this._Name_Ins_Front = value; }
			}
			public Inspection_Number XY_Inspection_Rear_Number {
				get { return this._Num_Ins_Rear; }
				set { this._Num_Ins_Rear = value; }
			}
			public Inspection_Number XY_Inspection_Front_Number {
				get { return this._Num_Ins_Front; }
				set { this._Num_Ins_Front = value; }
			}
			public bool XY_Rear {
				get { return this._XY_Rear; }
				set { this._XY_Rear = value; }
			}
			public bool XY_Front {
				get { return this._XY_Front; }
				set { this._XY_Front = value; }
			}
		}
		/// <summary>
		/// Same layout as Autopositioning, plus an OCR_After_Marking flag that is independent of
		/// the front and rear flags.
		/// </summary>
		public class OCR {
			private bool _OCR_Front;
			private bool _OCR_Rear;
			private bool _OCR_After_Marking;
			private Inspection_Number _OCR_Num_Ins_Front;
			private Inspection_Number _OCR_Num_Ins_Rear;
			private string _OCR_Name_Ins_Front;
			private string _OCR_Name_Ins_Rear;
			/// <summary>
			/// This is a separate type from Autopositioning.Inspection_Number even though the
			/// members match. Moving a value between the two needs a cast through int; for example,
			/// 3 becomes Insp3 in the other enum.
			/// </summary>
			public enum Inspection_Number {
				Insp1 = 1,
				Insp2 = 2,
				Insp3 = 3,
				Insp4 = 4,
				Insp5 = 5,
				Insp6 = 6,
				Insp7 = 7,
				Insp8 = 8,
				Insp9 = 9,
				Insp10 = 10,
				Insp11 = 11,
				Insp12 = 12
			}

			/// <summary>
			/// A new OCR object has every flag off, both numbers at Insp1 and both names empty.
			/// </summary>
			public OCR() {
				this._OCR_Front = false;
				this._OCR_Rear = false;
				this._OCR_After_Marking = false;
				this._OCR_Num_Ins_Front = Inspection_Number.Insp1;
				this._OCR_Num_Ins_Rear = Inspection_Number.Insp1;
				this._OCR_Name_Ins_Front = "";
				this._OCR_Name_Ins_Rear = "";
			}

			public bool OCR_After_Marking {
				get { return this._OCR_After_Marking; }
				set { this._OCR_After_Marking = value; }
			}

			public string OCR_Inspection_Rear_Name {
				get { return this._OCR_Name_Ins_Rear; }
				set { this._OCR_Name_Ins_Rear = value; }
			}
			public string OCR_Inspection_Front_Name {
				get { return this._OCR_Name_Ins_Front; }
				set { this._OCR_Name_Ins_Front = value; }
			}
			public Inspection_Number OCR_Inspection_Rear_Number {
				get { return this._OCR_Num_Ins_Rear; }
				set { this._OCR_Num_Ins_Rear = value; }
			}
			public Inspection_Number OCR_Inspection_Front_Number {
				get { return this._OCR_Num_Ins_Front; }
				set { this._OCR_Num_Ins_Front = value; }
			}
			public bool OCR_Front {
				get { return this._OCR_Front; }
				set { this._OCR_Front = value; }
			}
			public bool OCR_Rear {
				get { return this._OCR_Rear; }
				set { this._OCR_Rear = value; }
			}
		}
	}
}
