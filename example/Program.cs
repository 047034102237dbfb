/*
 * Lists the instruments that visaDiscover finds, using the first command-line argument as the
 * search pattern when one is given. It then opens a visaSimpleIO session to each found address in
 * turn and prints the reply to "*IDN?", or a note when the session cannot be opened. discover()
 * runs before the count and addresses are read.
 */
using System;

namespace Agilent.VisaIO.Example
{
    /// Asks each instrument that matches the pattern (the first argument, if given) who it is.
    class Program {
        static void Main(string[] args){
            using(visaDiscover discover = new visaDiscover()){
                if(args.Length > 0){
                    discover.SearchPattern = args[0];
                }
                discover.discover();
                Console.WriteLine("Found " + discover.numberOfInstruments() + " instrument(s)");
                for(uint i=0; i<discover.numberOfInstruments(); i++){
                    string address = discover.instrument(i);
                    using(visaSimpleIO io = new visaSimpleIO()){
                        if(io.open(address)){
                            // Write rather than WriteLine, because the reply from queryString
                            // keeps its closing "\n", as the tests expect.
                            Console.Write(address + ": " + io.queryString("*IDN?\n"));
                        }else{
                            Console.WriteLine(address + ": does not answer");
                        }
                    }
                }
            }
        }
    }
}
