using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// This event occurs when round-trip data is available.
    /// </summary>
    [Serializable]
    internal class SemsRoundtripEventArgs : Obrotro.Euem.Sems.Library.MetricsPublishing.SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Value in roundtripParamName to indicate the roundtrip time is currently unavailable.
        /// </summary>
        public const int RoundtripUnavailable = -1;
        /// <summary>
        /// Property name for RoundtripTimeInMS.
        /// </summary>
        public const string roundtripParamName = "roundtripTime";
				/// <summary>
				/// Kept for backwards compatibility; currently unused.
				/// </summary>
				public const string networkLatencyParamName = "networkLatency";
				/// <summary>
				/// Kept for backwards compatibility; currently unused.
				/// </summary>
				public const string outputBandwidthUsedParamName = "outputBandwidthUsed";
				/// <summary>
				/// Kept for backwards compatibility; currently unused.
				/// </summary>
				public const string inputBandwidthUsedParamName = "inputBandwidthUsed";
				/// <summary>
				/// Kept for backwards compatibility; currently unused.
				/// </summary>
				public const string outputBandwidthAvailParamName = "outputBandwidthAvailable";
				/// <summary>
				/// Kept for backwards compatibility; currently unused.
				/// </summary>
				public const string inputBandwidthAvailParamName = "inputBandwidthAvailable";
				/// <summary>
				/// Property name for FrameFirstDrawDuration.
				/// </summary>
        public const string firstDrawRoundTripDurationParamName = "firstDrawRoundTripDuration";
				/// <summary>
				/// Property name for FrameEuemTriggerDuration.
				/// </summary>
        public const string euemTriggerRoundTripDurationParamName = "euemTriggerRoundTripDuration";
				/// <summary>
				/// Property name for FrameWdTriggerDuration.
				/// </summary>
        public const string wdTriggerRoundTripDurationParamName = "wdTriggerRoundTripDuration";
				/// <summary>
				/// Property name for FrameCutDuration.
				/// </summary>
        public const string frameCutRoundTripDurationParamName = "frameCutRoundTripDuration";
				/// <summary>
				/// Property name for FrameSendDuration.
				/// </summary>
        public const string frameSendRoundTripDurationParamName = "frameSendRoundTripDuration";

        /// <summary>
        /// Maps the indexes in the constructor's values pairs: 0 first draw, 1 EUEM trigger, 2
        /// frame cut, 3 frame send, 4 WD trigger. The order differs from the constant declarations.
        /// Callers pass these indexes, so reordering changes what their values mean.
        /// </summary>
        private static readonly string[] paramNameLookup = new string[] {firstDrawRoundTripDurationParamName, euemTriggerRoundTripDurationParamName, frameCutRoundTripDurationParamName, frameSendRoundTripDurationParamName, wdTriggerRoundTripDurationParamName}; 

        /// <summary>
        ///  Creates a new instance of the <see cref="SemsRoundtripEventArgs" /> object.
        /// </summary>
	    /// <param name="timestamp">The timestamp at which the metrics became available.</param> 
		/// <param name="sessionId">The Obrotro EUEM session ID the metrics are for.</param>
		/// <param name="semsSessionId">The EUEM SEMS session ID the metrics are for.</param>
		/// <param name="roundtripTimeInMS">Roundtrip time in milliseconds.</param>
		/// <param name="networkLatency">Kept for backwards compatibility; currently unused.</param>
		/// <param name="outputBandwidthUsed">Kept for backwards compatibility; currently unused.</param>
		/// <param name="inputBandwidthUsed">Kept for backwards compatibility; currently unused.</param>
		/// <param name="outputBandwidthAvailable">Kept for backwards compatibility; currently unused.</param>
		/// <param name="inputBandwidthAvailable">Kept for backwards compatibility; currently unused.</param>
		/// <param name="values">null, else non-null, even-length array of (parameter index)(value) pairs.
		/// The parameter indexes refer to the frame duration parameters defined in this class.</param>
        protected internal SemsRoundtripEventArgs(DateTime timestamp, uint sessionId, string semsSessionId,
			 int roundtripTimeInMS, int networkLatency, uint outputBandwidthUsed, uint inputBandwidthUsed, uint outputBandwidthAvailable, uint inputBandwidthAvailable, int[] values)
            : base(timestamp, sessionId, semsSessionId)
		{
			// The six fixed parameters are always added, so their getters always find a value.
			AddParameter(roundtripParamName, roundtripTimeInMS);
			AddParameter(networkLatencyParamName, networkLatency);
			AddParameter(outputBandwidthUsedParamName, outputBandwidthUsed);
			AddParameter(inputBandwidthUsedParamName, inputBandwidthUsed);
			AddParameter(outputBandwidthAvailParamName, outputBandwidthAvailable);
			AddParameter(inputBandwidthAvailParamName, inputBandwidthAvailable);

            // With null values no frame duration is added, and every frame duration getter returns
            // null.
            if (values != null)
            {
                // An odd length would leave the last index without a value. Example: {2, 15, 0,
                // 40} sets frame cut to 15 and first draw to 40.
                if ((values.Length & 0x1) == 0x1)
                {
                    throw new ArgumentOutOfRangeException("values");
                }

                var en = values.GetEnumerator();
                while (en.MoveNext())
                {
                    var i = (int)en.Current;
                    // An index outside 0..4 throws, but the pairs before it have already been
                    // added.
                    if ((i < 0) || (i >= paramNameLookup.Length)) {
                      throw new ArgumentOutOfRangeException("values");
                    }
                    // Moves to the value half of the pair; the even length ensures it exists.
                    en.MoveNext();
                    AddParameter(paramNameLookup[i], (int)en.Current);
                }
            }

		}

		/// <summary>
		/// The amount of time it took to send the frame over the network in non-RDP-only scenarios, in milliseconds.
		/// </summary>
        public int RoundtripTimeInMS {
			get {
				// The unboxing cast must match the stored type exactly; int was stored for this
				// key.
				return (int)(GetParameter(roundtripParamName));
			}
		}

		/// <summary>
		/// Kept for backwards compatibility; currently unused.
		/// </summary>
		public int NetworkLatencyInMS {
			get {
				return (int)(GetParameter(networkLatencyParamName));
			}
		}

		/// <summary>
		/// Kept for backwards compatibility; currently unused.
		/// </summary>
		public uint OutputBandwidthUsed {
			get {
				// Stored as uint by the constructor, so it must be unboxed as uint, not int.
				return (uint)(GetParameter(outputBandwidthUsedParamName));
			}
		}

		/// <summary>
		/// Kept for backwards compatibility; currently unused.
		/// </summary>
		public uint InputBandwidthUsed {
			get {
				return (uint)(GetParameter(inputBandwidthUsedParamName));
			}
		}

		/// <summary>
		/// Kept for backwards compatibility; currently unused.
		/// </summary>
		public uint OutputBandwidthAvailable {
			get {
				return (uint)(GetParameter(outputBandwidthAvailParamName));
			}
		}

		/// <summary>
		/// Kept for backwards compatibility; currently unused.
		/// </summary>
		public uint InputBandwidthAvailable {
			get {
				return (uint)(GetParameter(inputBandwidthAvailParamName));
			}
		}

        /// <summary>
        /// Amount of time it took for the first frame after the 'start' frame to be drawn, in milliseconds. 
        /// It is null if the WDTrigger element does not exist, or if it is <c>-1</c> (that is, <c>RoundtripUnavailable</c>).
        /// </summary>
        public int? FrameFirstDrawDuration {
            get {
                // The typed check guards the unbox. The value is absent unless values held a pair
                // with index 0.
                if (ContainsParameter(firstDrawRoundTripDurationParamName, typeof(int)))
                {
                    return (int)(GetParameter(firstDrawRoundTripDurationParamName));
                }
                return null;
            }
        }

        /// <summary>
        /// Amount of time it took the EUEM Trigger to be executed 
        /// after the frame is captured by Windows Direct (in milliseconds). 
        /// It is null if the WDTrigger element does not exist, or if it is <c>-1</c> (that is, <c>RoundtripUnavailable</c>).
        /// </summary>
        public int? FrameEuemTriggerDuration {
            get {
                // Set only from a values pair with index 1.
                if (ContainsParameter(euemTriggerRoundTripDurationParamName, typeof(int)))
                {
                    return (int)(GetParameter(euemTriggerRoundTripDurationParamName));
                }
                return null;
            }
        }

        /// <summary>
        /// Amount of time it took the Windows Direct Trigger to be executed 
        /// after the frame is captured by the client GFX (in milliseconds). 
        /// It is null if the WDTrigger element does not exist, or if it is <c>-1</c> (that is, <c>RoundtripUnavailable</c>).
        /// </summary>
        public int? FrameWdTriggerDuration {
            get {
                // Set only from a values pair with index 4.
                if (ContainsParameter(wdTriggerRoundTripDurationParamName, typeof(int)))
                {
                    return (int)(GetParameter(wdTriggerRoundTripDurationParamName));
                }
                return null;
            }
        }

        /// <summary>
        /// Amount of time from server frame creation to Frame Cutting (in milliseconds). 
        /// It is null if the WDTrigger element does not exist, or if it is <c>-1</c> (that is, <c>RoundtripUnavailable</c>).
        /// </summary>
        public int? FrameCutDuration {
            get {
                if (ContainsParameter(frameCutRoundTripDurationParamName, typeof(int)))
                {
                    return (int)(GetParameter(frameCutRoundTripDurationParamName));
                }
                return null;
            }
        }

        /// <summary>
        /// Amount of time from server frame creation to tranmission (in milliseconds). 
        /// It is null if the WDTrigger element does not exist, or if it is <c>-1</c> (that is, <c>RoundtripUnavailable</c>).
        /// </summary>
        public int? FrameSendDuration {
            get {
                if (ContainsParameter(frameSendRoundTripDurationParamName, typeof(int)))
                {
                    // Set only from a values pair with index 3.
                    return (int)(GetParameter(frameSendRoundTripDurationParamName));
                }
                return null;
            }
        }
    }
}
