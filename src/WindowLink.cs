/*
 * Carries one text message from a later launch to the running one over loopback TCP, on the port
 * after the server's. The running one answers "ok" once it has the message, so a sender knows
 * whether anyone took it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Recadia {
static class WindowLink
{
    //each message of a later launch goes to received, on a background thread
    public static void Listen(int port,Action<string> received)
    {
        var listener=new TcpListener(IPAddress.Loopback,port+1);
        listener.Start();
        new Thread(()=>{
            while(true){
                try{
                    using(var client=listener.AcceptTcpClient())
                    using(var stream=client.GetStream()){
                        string message=new StreamReader(stream,Encoding.UTF8).ReadLine();
                        if(message==null) continue;
                        var ok=Encoding.UTF8.GetBytes("ok\n");
                        stream.Write(ok,0,ok.Length);
                        received(message);
                    }
                }catch(IOException){}
                catch(SocketException){}
            }
        }){IsBackground=true}.Start();
    }

    //true when a running Recadia took the message
    public static bool Send(int port,string message)
    {
        try{
            using(var client=new TcpClient()){
                client.Connect(IPAddress.Loopback,port+1);
                var stream=client.GetStream();
                var bytes=Encoding.UTF8.GetBytes(message+"\n");
                stream.Write(bytes,0,bytes.Length);
                stream.ReadTimeout=5000;
                return new StreamReader(stream,Encoding.UTF8).ReadLine()=="ok";
            }
        }catch(Exception e) when(e is SocketException||e is IOException){
            return false;
        }
    }
}
}
