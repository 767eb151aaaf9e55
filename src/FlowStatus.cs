/*
 * Holds a flow's up/down state and its active-flow indication, and gives a text form of the
 * indication. A new instance starts down and UNKNOWN unless both values are supplied.
 */
using System;
using static BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils.DataTypes;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core 
{
    public class FlowStatus 
    {
		
        bool m_isUp;
        ActiveFlowIndicationType m_afiState;

        public FlowStatus() 
        {
			m_isUp = false;
		    m_afiState = ActiveFlowIndicationType.UNKNOWN;
        }

        /// <summary>
        /// Both values are stored as given; nothing ties the indication to isUp.
        /// </summary>
        public FlowStatus ( bool isUp, ActiveFlowIndicationType afiState ) 
        {
            m_isUp = isUp;
            m_afiState = afiState;
        }

		public ActiveFlowIndicationType AfiState 
        {
			get 
            {
		        return m_afiState; 
            }
			set 
            {
		        this.m_afiState = value; 
            }
        }
		
		public bool IsUp 
        {
			get 
            {
				return m_isUp; 
            }
			set 
            {
				this.m_isUp = value; 
            }
        }
		
		public String getAfiStateString() 
        {
			String ret = "Unsupported AFI state";
			// Any indication outside the three listed cases keeps the default text "Unsupported
			// AFI state".
			switch (m_afiState) 
            {
			    case ActiveFlowIndicationType.UNKNOWN:
				    ret = "UNKNOWN";
				    break;

				case ActiveFlowIndicationType.ACTIVE:
				    ret = "ACTIVE";
				    break;

				case ActiveFlowIndicationType.INACTIVE:
				    ret = "INACTIVE";
				    break;
			}
			return ret;
		}        
    }
}
