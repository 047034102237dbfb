// Stand-in for the VISA library's C API (visa32.dll), which is not here: it does the work of the
// calls this library makes over plain TCP. The resources it knows are those listed in the setting
// VISA_RESOURCES, separated by ';'. Nothing is probed or broadcast.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class visa32
{
    public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
    const int VI_SUCCESS = 0;
    const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
    const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
    const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
    const int VI_ERROR_IO = unchecked((int)0xBFFF003E);

    // open resource managers, find lists and instrument sessions
    static ConcurrentDictionary<int, object> handles = new ConcurrentDictionary<int, object>();
    static int lastHandle = 0;

    static int add(object open){
        int vi = Interlocked.Increment(ref lastHandle);
        handles[vi] = open;
        return vi;
    }

    static NetworkStream stream(int vi){
        return (handles.GetValueOrDefault(vi) as TcpClient)?.GetStream();
    }

    static int ioError(IOException e){
        return (e.InnerException as SocketException)?.SocketErrorCode == SocketError.TimedOut ? VI_ERROR_TMO : VI_ERROR_IO;
    }

    // '?' is any one character, '*' repeats the one before it, "[...]" is a list; the rest matches itself
    static bool matches(string expr, string name){
        StringBuilder re = new StringBuilder("^");
        bool list = false;
        foreach(char c in expr){
            list = c == '[' || (list && c != ']');
            re.Append(list || c == ']' || c == '*' ? c.ToString() : c == '?' ? "." : Regex.Escape(c.ToString()));
        }
        return Regex.IsMatch(name, re + "$", RegexOptions.IgnoreCase);
    }

    public static int viOpenDefaultRM(out int sesn){
        sesn = add(new object());
        return VI_SUCCESS;
    }

    public static int viFindRsrc(int sesn, string expr, out int vi, out int retCnt, StringBuilder desc){
        string resources = Environment.GetEnvironmentVariable("VISA_RESOURCES") ?? "";
        Queue<string> found = new Queue<string>(resources.Split(';').Where(r => matches(expr, r)));
        retCnt = found.Count;
        vi = retCnt == 0 ? 0 : add(found);
        return retCnt == 0 ? VI_ERROR_RSRC_NFOUND : viFindNext(vi, desc);
    }

    public static int viFindNext(int vi, StringBuilder desc){
        if(!(handles.GetValueOrDefault(vi) is Queue<string> found))
            return VI_ERROR_INV_OBJECT;
        if(!found.TryDequeue(out string name))
            return VI_ERROR_RSRC_NFOUND;
        desc.Clear().Append(name);
        return VI_SUCCESS;
    }

    // TCPIP[board]::host[::port]::INSTR or ::SOCKET; port 5025 where the third part is not a number
    public static int viOpen(int sesn, string name, int mode, int timeout, out int vi){
        vi = 0;
        Match m = Regex.Match(name, @"^TCPIP\d*::([^:]+)(::([^:]+))?::(INSTR|SOCKET)$", RegexOptions.IgnoreCase);
        if(!m.Success)
            return VI_ERROR_RSRC_NFOUND;
        int port;
        if(!int.TryParse(m.Groups[3].Value, out port))
            port = 5025;
        try{
            vi = add(new TcpClient(m.Groups[1].Value, port));
            return VI_SUCCESS;
        }catch(SocketException){
            return VI_ERROR_RSRC_NFOUND;
        }
    }

    public static int viSetAttribute(int vi, int attribute, int value){
        NetworkStream s = stream(vi);
        if(s == null)
            return VI_ERROR_INV_OBJECT;
        if(attribute == VI_ATTR_TMO_VALUE)
            s.ReadTimeout = s.WriteTimeout = value;
        return VI_SUCCESS;
    }

    /// <summary>
    /// The text is written exactly as given, with no format directives expanded, unlike VISA's
    /// viPrintf, which treats its argument as a printf-style format.
    /// </summary>
    public static int viPrintf(int vi, string text){
        NetworkStream s = stream(vi);
        if(s == null)
            return VI_ERROR_INV_OBJECT;
        try{
            s.Write(Encoding.Latin1.GetBytes(text));
            return VI_SUCCESS;
        }catch(IOException e){
            return ioError(e);
        }
    }

    // "%#t": reads up to and including the first "\n", at most count characters
    public static int viScanf(int vi, string format, ref int count, StringBuilder text){
        // The format argument is ignored in this stub, and reading always stops at "\n" or after
        // count characters, whereas VISA's viScanf reads as its format directs.
        NetworkStream s = stream(vi);
        if(s == null)
            return VI_ERROR_INV_OBJECT;
        text.Clear();
        try{
            while(text.Length < count && (text.Length == 0 || text[text.Length - 1] != '\n')){
                int b = s.ReadByte();
                if(b < 0)
                    return VI_ERROR_IO;
                text.Append((char)b);
            }
        }catch(IOException e){
            return ioError(e);
        }
        count = text.Length;
        return VI_SUCCESS;
    }

    public static int viStatusDesc(int vi, int status, StringBuilder desc){
        desc.Clear().Append(status switch{
            VI_SUCCESS => "Success",
            VI_ERROR_INV_OBJECT => "Unknown session or object",
            VI_ERROR_RSRC_NFOUND => "Resource not found or not answering",
            VI_ERROR_TMO => "Timeout expired before the operation completed",
            VI_ERROR_IO => "I/O error: the connection is closed",
            _ => "Unknown status " + status
        });
        return VI_SUCCESS;
    }

    /// <summary>
    /// Closing the resource manager handle disposes nothing else here, whereas in VISA closing the
    /// resource manager also closes the sessions and find lists opened through it.
    /// </summary>
    public static int viClose(int vi){
        if(!handles.TryRemove(vi, out object open))
            return VI_ERROR_INV_OBJECT;
        (open as IDisposable)?.Dispose();
        return VI_SUCCESS;
    }
}
