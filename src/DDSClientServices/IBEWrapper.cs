/*
 * Declares IBEWrapper, a contract that returns string data for a folder given by its full path.
 */
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using F2FSSPIImpl;
using F2FRemSecSink;
using DDSSendToHelperLibrary;
using DorsaLix;
 



namespace DDSClientServices
{
    public interface IBEWrapper
    {
         string GetDDSFolderData(string szFullFolderPath);
    }


   

  }
