using System;
using System.Text;

namespace Agilent.VisaIO
{
    /// <summary>
    /// VISA Discover.
    /// The visaDiscover object attaches to a Resource Manager, searches for instruments on the I/O bus,
    /// and records information for the instruments found in an array.
    /// </summary>
    public class visaDiscover : IDisposable {
        string[] visaStringList;
        int resourceManager = 0;
        int session = 0;
        string visaSearch = "TCPIP?*INSTR";
        int numInstrsFound = 0;
        /// <summary>
        /// Constructor
        /// </summary>
        public visaDiscover(){
            visaStringList = new string[1];
        }
        /// <summary>
        /// Search Pattern, e.g. "TCPIP?*INSTR", "GPIB?*INSTR", "USB?*INSTR".
        /// </summary>
        public string SearchPattern{
            get{
                return visaSearch;
            }
            set{
                visaSearch = value;
            }
        }
        /// <summary>
        /// discover instruments
        /// </summary>
        public bool discover(){
            // Calling close first releases the handles and resets the count from any earlier
            // search, so discover can be called repeatedly without leaking VISA handles.
            close();
            int pStat = visa32.viOpenDefaultRM(out resourceManager);
            if(pStat<0){
                return false;
            }
            int found = 0;
            StringBuilder desc = new StringBuilder(1024);
            // The session field receives the find-list handle used by viFindNext, and desc
            // receives the first match.
            pStat = visa32.viFindRsrc(resourceManager, visaSearch, out session, out found,  desc);
            if(pStat<0){
                return true;
            }
            if(found == 0){
                return true;
            }
            // The array is sized to the reported match count. numInstrsFound counts only the
            // filled entries, so instrument() never returns an unfilled slot if viFindNext stops
            // early.
            visaStringList = new string[found];
            visaStringList[0] = desc.ToString();
            numInstrsFound++;
            // The loop starts at 1 because viFindRsrc already returned the first match. desc is
            // reused for each following match.
            for(int c=1; c<found; c++){
                pStat = visa32.viFindNext(session, desc );
                if(pStat<0)
                    break;
                visaStringList[c] = desc.ToString();
                numInstrsFound++;
            }

            return true;
        }
    /// <summary>
    /// close
    /// </summary>
        public void close(){
            // After the reset, instrument() returns "" until the next discover, even though
            // visaStringList keeps its old entries.
            numInstrsFound = 0;
            if(session!=0){
                visa32.viClose(session);
                session = 0;
            }
            if(resourceManager!=0){
                visa32.viClose(resourceManager);
                resourceManager = 0;
            }
        }

        public string instrument(uint index){
            // A uint index cannot be negative, so one upper-bound check covers every out-of-range
            // value.
            if(index>=numInstrsFound){
                return "";
            }
            return visaStringList[index];
        }
        /// <summary>
        /// Number of Instruments
        /// </summary>
        public int numberOfInstruments(){
            return numInstrsFound;
        }
        /// <summary>
        /// Dispose - close
        /// </summary>
        public void Dispose(){
            close();
        }
    }
}
