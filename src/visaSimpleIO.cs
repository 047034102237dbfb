using System;
using System.Text;

namespace Agilent.VisaIO
{
    /// <summary>
    /// VISA Simple Input Output
    /// The visaSimpleIO object opens a communications session, reads and sends data to it, and then closes the session.
    /// </summary>
    public class visaSimpleIO : IDisposable{
        int resourceManager = 0;
        int session = 0;
    /// <summary>
    /// Constructor
    /// </summary>
        public visaSimpleIO(){}
        /// <summary>
        /// Initialize. Uses default resource manager.
        /// </summary>
        /// <returns>true if successful</returns>
        public bool init(){
            // Any open session is closed, but the resource manager is kept, so it is opened at
            // most once between Dispose calls.
            close();
            if(resourceManager == 0){
                int pStat = visa32.viOpenDefaultRM(out resourceManager);
                if(pStat < 0){
                    return false;
                }
            }
            return true;
        }

    /**
     * <summary>
     * Opens a communication session with a device using the specified VISA address.
     * </summary>
     * <param name="visaAddress">Visa String    Address: This parameter specifies the address of the device in the VISA format.</param>
     * <returns>
     * Result (Boolean): TRUE if successful and FALSE otherwise.
     * </returns>
     * <example>MySimpleVISA.open("VISA address");</example>
     */
        public bool open(string visaAddress){
            if(!init()){
                return false;
            }
            int pStat = visa32.viOpen(resourceManager, visaAddress, 0, 0, out session);
            if(pStat<0){
                // close() only releases a nonzero session, and it leaves session at 0, so
                // queryString and sendString then throw "Instrument not open".
                close();
                return false;
            }
            // VI_ATTR_TMO_VALUE is in milliseconds, so reads and writes time out after 5 seconds.
            // The status of this call is not checked.
            visa32.viSetAttribute(session, visa32.VI_ATTR_TMO_VALUE, 5000);
            return true;
        }
    /// <summary>
    /// Close Session
    /// </summary>
        public void close(){
            if(session != 0){
                visa32.viClose(session);
                session = 0;
            }
        }
        /// <summary>
        /// IDisposable Close routine
        /// </summary>
        public void Dispose(){
            // The resource manager is released only here, because close() keeps it for later open
            // calls.
            if(resourceManager != 0){
                visa32.viClose(resourceManager);
                resourceManager = 0;
            }
            close();
        }
        /// <summary>
        /// Query String.
        /// Sends a command and reads the reply string from a device using the previously opened VISA communication session.
        /// </summary>
        /// <returns>string Value</returns>
        public string queryString(string command){
            if(session == 0){
                throw new ArgumentException("Instrument not open");
            }
            int pStat;
            // count is the reply buffer capacity. With %#t, viScanf reads at most that many
            // characters and writes back the number actually read, so replies over 1000 characters
            // are cut short.
            int count = 1000;

            // command is passed as the format string, so any '%' in it is read as a format
            // directive.
            pStat = visa32.viPrintf(session, command);
            if(pStat<0)
                throw new Exception("Failed to query Instrument " + errorMessage(pStat));
            StringBuilder msg = new StringBuilder(count);
            pStat = visa32.viScanf(session, "%#t", ref count, msg);
            if(pStat<0)
                throw new Exception("Failed to query Instrument" + errorMessage(pStat));
            return msg.ToString();
        }
        /// <summary>
        /// Writes a specified string to a device using the previously opened VISA communication session.
        /// </summary>
        public void sendString(string command){
            if(session == 0){
                throw new ArgumentException("Instrument not open");
            }
            int pStat;
            pStat = visa32.viPrintf(session, command);
            if(pStat<0)
                throw new Exception("Failed to query Instrument " + errorMessage(pStat));
        }

        private string errorMessage(int errorCode){
            // viStatusDesc is given the session handle. Without one, only the numeric status code
            // is reported.
            if(session != 0){
                StringBuilder desc = new StringBuilder(512);
                visa32.viStatusDesc(session, errorCode, desc); 
                return desc.ToString();
            }
            return "VISA IO Error: " + errorCode.ToString();
        }
    }
}
