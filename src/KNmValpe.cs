/*
 * Forwards calls from a COM client over a WCF session channel to a remote application server and
 * turns WCF failures into COMExceptions. Set_Appserver builds the channel from a host and port,
 * and ProgramLogin then logs in on it, saving its input so InicializaServer can rebuild the
 * channel and replay the login after a connection is lost. Each forwarded method reports a server
 * fault with the server's own message. Some methods reconnect and retry once after a communication
 * failure, while others report the inactivity message instead. The expected order is
 * Set_Appserver, then ProgramLogin, then the other calls, which all go through the shared channel
 * field.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

using System.Runtime.InteropServices;

using KactusDiscovery;

namespace KNmValpeBD
{
    /// <summary>
    /// Exposed to COM under a fixed GUID and ProgId, with an AutoDual class interface, so its
    /// public members are reachable both through IKNmValpe and IAppServer and by late binding.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("11979278-50BB-40D7-A748-8395E8F80BC1")]
    [ProgId("KNmValpeBD.KNmValpe")]
    public class KNmValpe : IKNmValpe, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Session channel shared by every call; it stays null until Set_Appserver runs, and a
        /// reconnect replaces it.
        /// </summary>
        KNmValpeBD.ServiceReference.IKNmValpeWCF com;
        /// <summary>
        /// Login payload from the most recent ProgramLogin call. It is stored before the call is
        /// sent, so a failed login is still the payload a reconnect replays.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output of a login replayed by InicializaServer.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text of a replayed login; it becomes the COMException message when the replay
        /// returns 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused to reconnect to the same
        /// endpoint.
        /// </summary>
        private string g_host;
        private string g_port;
        /// <summary>
        /// User-facing text appended to the exception type name for timeouts and, in several
        /// methods, for communication failures; some methods join the two with no separator and
        /// others with two spaces.
        /// </summary>
        private String InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmValpe()
        {

        }

        #region private
        /// <summary>
        /// Runs only inside catch blocks, so anything it throws, whether from rebuilding the
        /// channel or from the failed login, leaves the calling method directly and the retry that
        /// follows is skipped.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            // Replays the login with the payload saved by the last ProgramLogin call, so a
            // reconnect restores the server session. A result of 1 means login failed or could not
            // be sent, and its error text becomes the COM error.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }
        #endregion

        /// <summary>
        /// Must run before any other member, because they all call through the channel; while it is
        /// still null the call throws NullReferenceException, which the general catch turns into a
        /// COMException.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            // Each call aborts the channel it replaces, often faulted by then. The host and
            // port are kept so InicializaServer can rebuild the same connection later.
            if (com != null)
                ((IClientChannel)com).Abort();
            // No login is sent here; a new channel has no server session until ProgramLogin runs
            // on it, either by the caller or by InicializaServer.
            com = new ServiceWrapper<KNmValpeBD.ServiceReference.IKNmValpeWCF>(host, port).Channel;
        }

        #region IAppServer Members

        /// <summary>
        /// Shows the pattern most members follow: a fault keeps only the server message, and a
        /// communication failure reconnects and repeats the call once. An exception thrown inside a
        /// catch block is not caught by the catches beside it, so a failed retry reaches the caller
        /// as the raw WCF exception.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object kResult;
            try
            {
                kResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result is returned as DBNull.Value, which COM interop passes to the
                // client as a null variant rather than an empty object.
                if (kResult == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return kResult;
                }
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                kResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (kResult == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return kResult;
                }
            }

            catch (System.TimeoutException ex)
            {
                // After a timeout the server may already have applied the delta, so it is not sent
                // again: the session is restored and the inactivity message is reported.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                // The type name and the message are joined with no separator, for example the full
                // name of InvalidCastException directly followed by its text.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM inputs into the shapes the contract needs: a string command, never
        /// null, and an object array of parameters.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null) { CommandText = ""; }
            // DBNull parameters become an empty string, which the next step wraps as { "" }.
            if (Params is DBNull) { Params = ""; }

            object[] arrParams;

            // Any value that is not an array is wrapped as a single element, so 5 becomes { 5 }.
            if (Params is object[])
            {
                arrParams = (object[])Params;
            }
            else
            {
                arrParams = new object[1];
                arrParams[0] = Params;
            }


            try
            {
                object kResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // The caller's Params is reset to an empty string after a successful call, so
                // whatever the server wrote back into arrParams does not reach the COM client.
                Params = "";
                return kResult;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object kResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return kResult;
            }

            catch (System.TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a timeout here reconnects and repeats the read in the
                // same way as a communication failure.
                InicializaServer();
                object kResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return kResult;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Accepts either DBNull, sent as the single-element array { "" }, or an object array
        /// passed through as is.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrParams;

            if (!(Data is DBNull))
            {
                // The cast runs before the try block, so a value that is neither DBNull nor an
                // object array raises InvalidCastException without the COMException wrapping.
                arrParams = (object[])Data;
            }
            else
            {
                arrParams = new object[1];
                arrParams[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, arrParams);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arrParams);
            }

            catch (System.TimeoutException ex)
            {
                // A timeout is neither retried nor followed by a reconnect; only the inactivity
                // message is reported.
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Takes no input, so after a communication failure the retry is the same call on the
        /// rebuilt channel.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern: a communication failure reconnects and retries once, and a
        /// timeout is only reported.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row and RequestType go to the server unchanged; a communication failure is retried once
        /// on a rebuilt channel.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A communication failure is reported with its own message instead of
        /// the inactivity text, so the next call still uses the broken channel unless Set_Appserver
        /// is called.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Besides forwarding the login, this method supplies the payload InicializaServer replays;
        /// its integer result comes from the server unchanged, and InicializaServer reads 1 as
        /// failure.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;

                // A payload that is not an object array throws InvalidCastException, and the
                // general catch reports only its message, without the type-name prefix used
                // elsewhere.
                object[] objPro = (object[])p_data_in;

                object[] objSal;
                // A server-side refusal arrives as the return code with text in p_txtError and is
                // not thrown here.
                int intSal = com.ProgramLogin(objPro, out objSal, out p_txtError);
                p_data_out = objSal;

                return intSal;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Communication failures and timeouts during login are not thrown. They return 1
                // with the exception text in p_txtError and 0 in p_data_out, so InicializaServer
                // throws them as it does a login the server refuses.
                p_data_out = 0;
                p_txtError = ex.Message;

                return 1;
            }
            catch (System.TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;

                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as { "" }; the cast for any other input sits before the try block
        /// and so is not converted to a COMException.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objIn;

            if (pDataIN is DBNull)
            {
                objIn = new object[1];
                objIn[0] = "";
            }
            else
            {
                objIn = (object[])pDataIN;
            }
            
            try
            {

                object[] objSal;
                int intSal = com.Generic(objIn, out objSal);
                pDataOUT = objSal;

                return intSal;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // A communication failure is not retried; it is reported with the inactivity text,
                // as a timeout is.
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's DateTime. Here and in the methods below, the type name and text are
        /// joined with two spaces, and no failure triggers a reconnect.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the program code to the server and returns nothing; any failure surfaces as a
        /// COMException.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast sits inside the try block, so a non-array argument is reported as a
                // COMException carrying the InvalidCastException type name.
                object[] objIn = (object[])pArrPrograma;

                object[] objSal;
                com.BuscarPathProgramaArreglo(objIn, pStParams, pStTipUsua, pStCodUsua, out objSal);
                pDataOUT = objSal;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's integer result unchanged; a non-array input ends in the general
        /// catch.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] objPro = (object[])pDataIN;

                return com.GenerarRMT(objPro);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards the array to the server with no result; a communication failure leaves the
        /// channel as it is.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] objPro = (object[])pDataIN;

                com.AsignaEmpresa(objPro);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The SQL request and its results travel as object arrays; the server's return code and
        /// error text are passed through without being interpreted.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrIn = (object[])pDataIN;

                object[] arrOut;
                int intSal = com.EjecutarSQL(arrIn, out arrOut, out pStError);
                pDataOUT = arrOut;

                return intSal;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                // The array is cast again because the variable declared in the try block is out of
                // scope in the catch; the statement is sent a second time only after a
                // communication failure, not after a timeout.
                object[] arrIn = (object[])pDataIN;

                object[] arrOut;
                int intSal = com.EjecutarSQL(arrIn, out arrOut, out pStError);
                pDataOUT = arrOut;

                return intSal;
            }
            catch (System.TimeoutException ex)
            {
                // The server may already have run the statement, so it is not run again: the
                // session is restored and the inactivity message is reported.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }


        void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Closes the current channel, aborting it instead when it is faulted.
        /// </summary>
        public void Dispose()
        {
            // A faulted WCF channel cannot be closed cleanly, because Close would throw, so it is
            // aborted. Only the current channel is released here; Set_Appserver aborted the ones
            // it replaced.
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
    }
    /// <summary>
    /// COM interface for the login and helper calls; the AS_ members reach COM through
    /// Midas.IAppServer and the dual class interface instead.
    /// </summary>
    [ComVisible(true)]
    [Guid("068CC254-3DA1-41BC-BCC2-0B18175FE06F")]
    public interface IKNmValpe
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(String pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
