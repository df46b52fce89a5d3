using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
	/// <summary>
	/// Server-side startup times event arguments.
	/// </summary>
    internal class SemsServerStartupTimesEventArgs : Obrotro.Euem.Sems.Library.MetricsPublishing.SemsMetricsPublishingEventArgs 
	{
		/// <summary>
		/// Once set by Freeze, every setter throws InvalidOperationException. It is never cleared
		/// again.
		/// </summary>
		private bool frozen;
		
		/// <summary>
		/// Keys for the duration properties. Each is stored as uint? and read back only as a uint.
		/// </summary>
		private const string scsdParamName = "scsd";
		private const string cosdParamName = "cosd";
		private const string pncosdParamName = "pncosd";
		private const string consdParamName = "consd";
		private const string casdParamName = "casd";
		private const string plsdParamName = "plsd";
		private const string lsesdParamName = "lsesd";
		private const string dmsdParamName = "dmsd";
		private const string pcsdParamName = "pcsd";
		private const string sssdParamName = "sssd";
        /// <summary>
        /// Keys for the time properties, stored as DateTime? and read back only as a DateTime.
        /// </summary>
        private const string startTimeParamName = "startTime";
        private const string endTimeParamName = "endTime";

		/// <summary>
		/// Creates a new instance of the <see cref="SemsServerStartupTimesEventArgs" /> object with only the EUEM session ID.
		/// </summary>
	    /// <param name="session">The Obrotro EUEM session ID the metrics are for.</param>
		/// <param name="semsSessionId">The EUEM SEMS session ID the data is for.</param>
	    protected internal SemsServerStartupTimesEventArgs(uint session, string semsSessionId) :
				base(session, semsSessionId)
		{
		}

		/// <summary>
		/// The private setter means only Freeze changes this, and only to true.
		/// </summary>
		internal bool IsFrozen
		{
			get
			{
				return frozen;
			}

			private set
			{
				frozen = value;
			}
		}

		/// <summary>
		/// Call after populating. Getters still work afterwards, but any setter call throws.
		/// </summary>
		internal void Freeze()
		{
			IsFrozen = true;
		}

		/// <summary>
		/// Gets the amount of time taken (in milliseconds) for the server to create the Windows Direct client GFX port to the beginning of creating the client connection to the client. 
		/// Returns null if the server was not instrumented to collect this metric.
		/// </summary>
		public uint? Scsd 
		{
			get
			{
				// Returns null unless a uint value is stored under this key.
				return GetNullableIntParameter(scsdParamName);
			}
			
			internal set
			{
				// Throws InvalidOperationException once the event is frozen.
				AddNullableIntParameter(scsdParamName, value);
			}
		}


		/// <summary>
		/// Gets the total amount of time taken (in milliseconds) for the server to create the client connection to the client and receive a reply. 
		/// Returns null if the server was not instrumented to collect this metric.
		/// </summary>
		public uint? Cosd 
		{
			get
			{
				return GetNullableIntParameter(cosdParamName);
			}
			
			internal set
			{
				AddNullableIntParameter(cosdParamName, value);
			}
		}

		/// <summary>
		/// Gets the total amount of time taken (in milliseconds) to create the client connection but excluding the time taken to receive the reply from the client. 
		/// Returns null if the server was not instrumented to collect this metric.
		/// </summary>
		public uint? Pncosd 
		{
			get
			{
				return GetNullableIntParameter(pncosdParamName);
			}
			
			internal set
			{
				AddNullableIntParameter(pncosdParamName, value);
			}
		}

		/// <summary>
		/// Gets the total amount of time taken (in milliseconds) for the server to create the client connection to the client and receive a reply, 
		/// but excluding the time take to create the X11 connection to the XServer. 
		/// This is only populated for XenApp for UNIX, XenDesktop for UNIX and XenDesktop for VDI-UNIX. 
		/// It is populated for XenDesktop for Windows (VDI-Windows) sessions on VDA's that communicate with Provisioning Services 
		/// but not on VDA's that communicate with XenServer for their provisioning needs. 
		/// If server was not instrumented to collect this metric then null is returned.
		/// </summary>
		public uint? Consd 
		{
			get
			{
				return GetNullableIntParameter(consdParamName); 
			}

			internal set
			{
				AddNullableIntParameter(consdParamName, value);
			}
		}

		/// <summary>
		/// Gets the amount of time taken (in milliseconds) to load the client audio plug-in and establish an audio connection between the client and the server. 
		/// This is only populated for XenApp for Windows and XenDesktop for Windows servers. 
		/// Returns null if the server was not instrumented to collect this metric.
		/// </summary>
		public uint? Casd 
		{
			get
			{
				return GetNullableIntParameter(casdParamName);
			}
			
			internal set
			{
				AddNullableIntParameter(casdParamName, value);
			}
		}

		/// <summary>
		/// Gets the amount of time taken (in milliseconds) for the client plug-in to be loaded on the client. 
		/// This is only populated for XenApp for Windows and XenDesktop for Windows servers. 
		/// Returns null if the server was not instrumented to collect this metric.
		/// </summary>
		public uint? Plsd 
		{
			get
			{
				return GetNullableIntParameter(plsdParamName);
			}
			
			internal set
			{
				AddNullableIntParameter(plsdParamName, value);
			}
		}

		/// <summary>
		/// Gets the amount of time taken (in milliseconds) for the license server to grant a Platform license to the client. Returns null if the server was not instrumented to collect this metric.
		/// </summary>
		public uint? Lsesd 
		{
			get
			{
				return GetNullableIntParameter(lsesdParamName);
			}
			
			internal set
			{
				AddNullableIntParameter(lsesdParamName, value);
			}
		}

		/// <summary>
		/// Gets the amount of time taken (in milliseconds) for loading Dazzle Modules, that is, calling VdStartup with the Dazzle Modules Objects. 
		/// If server was not instrumented to collect this metric null is returned.
		/// </summary>
		public uint? Dmsd 
		{
			get
			{
				return GetNullableIntParameter(dmsdParamName);
			}
			
			internal set
			{
				AddNullableIntParameter(dmsdParamName, value);
			}
		}

		/// <summary>
		/// Gets the amount of time taken (in milliseconds) to create the client HDX protocols connections. 
		/// This is only populated for XenApp for Windows and XenDesktop for Windows servers. If server was not instrumented to collect this metric then null is returned.
		/// </summary>
		public uint? Pcsd 
		{
			get
			{
				return GetNullableIntParameter(pcsdParamName);
			}
			
			internal set
			{
				AddNullableIntParameter(pcsdParamName, value);
			}
		}

		/// <summary>
		/// Gets the total amount of time taken (in milliseconds) for instantiating the client connection, which includes the time taken for loading of protection driver to load several Dazzle modules, create client connection (this calls the Windows Direct client GFX port), and to load the native client. 
		/// Returns null if the server was not instrumented to collect this metric.
		/// </summary>
		public uint? Sssd 
		{
			get
			{
				return GetNullableIntParameter(sssdParamName);
			}
			
			internal set
			{
				AddNullableIntParameter(sssdParamName, value);
			}
		}

        /// <summary>
        /// Gets the time taken for start up of server. Could be a subset of actual server time.
        /// null if the server was not instrumented to collect this metric.
        /// </summary>
        public DateTime? StartTime
        {
            get
            {
                // Returns null unless a DateTime value is stored under this key.
                return GetNullableDateTimeParameter(startTimeParamName);
            }

            internal set
            {
                AddNullableDateTimeParameter(startTimeParamName, value);
            }
        }

        /// <summary>
        /// Gets the time taken for isntance creation of sems COM instances (after this creation session is not eligible for monitoring).
        /// null if the server was not instrumented to collect this metric.
        /// </summary>
        public DateTime? EndTime
        {
            get
            {
                return GetNullableDateTimeParameter(endTimeParamName);
            }

            internal set
            {
                AddNullableDateTimeParameter(endTimeParamName, value);
            }
        }

		/// <summary>
        /// Add property as a nullable time duration
		/// This will throw InvalidOperationException if this object instance has been frozen
		/// </summary>
		protected void AddNullableIntParameter(String name, uint? value)
		{
			// The frozen check comes first, so a frozen event is left unchanged.
			if (IsFrozen)
			{
				throw new InvalidOperationException("Can't add values to frozen event");
			}
			
			// A boxed uint? is either a boxed uint or null, which matches the typeof(uint) check
			// on the way out.
			AddParameter(name, value);
		}

		/// <summary>
		/// Return property as a nullable time duration
		/// Returns null if the property is not present.
		/// </summary>
		protected uint? GetNullableIntParameter(String name)
		{
			// The typed check guards the unbox below. A missing key, or a value of another type,
			// gives null.
			if (ContainsParameter(name, typeof(uint)))
			{
				// Unboxes the stored uint into a uint?.
				return (uint?)GetParameter(name);
			}
			
			return null;
		}

        /// <summary>
        /// Add property as a nullable DateTime
        /// This will throw InvalidOperationException if this object instance has been frozen
        /// </summary>
        protected void AddNullableDateTimeParameter(String name, DateTime? value)
        {
            if (IsFrozen)
            {
                throw new InvalidOperationException("Can't add values to frozen event");
            }

            // A boxed DateTime? is either a boxed DateTime or null, which matches the
            // typeof(DateTime) check in the getter.
            AddParameter(name, value);
        }

        /// <summary>
        /// Return property as a nullable DateTime
        /// Returns null if the property is not present.
        /// </summary>
        protected DateTime? GetNullableDateTimeParameter(String name)
        {
            // A missing key, or a value of another type, gives null.
            if (ContainsParameter(name, typeof(DateTime)))
            {
                return (DateTime?)GetParameter(name);
            }

            return null;
        }
    }
}
