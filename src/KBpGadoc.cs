/*
 * Exposes a COM object that forwards each data-provider and application call to a session-based
 * WCF service channel, converting COM-style object arguments to the object[] shapes the service
 * contract expects. Set_Appserver must run first to create the channel. ProgramLogin records its
 * input so that InicializaServer can rebuild the channel and log in again after a dropped
 * connection. Most forwarding methods turn WCF failures into COMException: service faults pass
 * their message through, while communication errors and timeouts either trigger a reconnect,
 * sometimes followed by one resend, or are reported with the inactivity message. Dispose closes
 * the channel, or aborts it if it has faulted.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KBpGadocBD.ServiceReference;
using KactusDiscovery;
using Midas;

namespace KBpGadocBD
{
    /// <summary>
    /// COM clients reach this class through its ProgId, and AutoDual generates a class interface
    /// that exposes every public member, both the AS_ members and the IKactusBridge members, for
    /// early and late binding.
    /// </summary>
    [ComVisible(true), Guid("C31FFB04-498F-4E08-988B-B07659598BE6"), ProgId("KBpGadocBD.KBpGadoc"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class KBpGadoc : IKactusBridge, IAppServer, IDisposable
    {
        /// <summary>
        /// Created by Set_Appserver and replaced on each reconnect. Every forwarding method calls
        /// through it, and it is cast to IClientChannel to abort it, close it or read its state.
        /// </summary>
        private IKBpGadocWCF channel;
        /// <summary>
        /// Last input passed to ProgramLogin, kept so that InicializaServer can replay the same
        /// login on a new channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These two receive the output and the error text of the login that InicializaServer
        /// replays; the error text becomes the COMException message when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and service last passed to Set_Appserver, reused to rebuild the channel.
        /// </summary>
        private string g_server;
        private string g_service;
        /// <summary>
        /// Appended to the exception type name when a timeout or communication failure is reported.
        /// Some methods put two spaces between the two, others none, so the text can follow
        /// System.TimeoutException directly.
        /// </summary>
        private string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Forwards a delta to the provider. After a CommunicationException it reconnects and sends
        /// the same delta once more, while after a timeout it only reconnects and throws.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop marshals as a Null
                // variant rather than an empty one.
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (FaultException exception)
            {
                // FaultException derives from CommunicationException, so this clause has to come
                // before that one. The server's fault text is passed on without the type name.
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // The reconnect and resend run inside the catch block, so a failure of the resend
                // is not caught by the later clauses and reaches the caller as the raw WCF
                // exception rather than a COMException.
                InicializaServer();
                object result = channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (TimeoutException exception)
            {
                // After a timeout the bridge reconnects and logs in again but does not resend,
                // because the first attempt may already have been applied on the server.
                InicializaServer();
                throw new COMException(exception.GetType().FullName + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Adapts the COM signature, where Params is a single object, to the contract's ref
        /// object[] Params. Unlike AS_ApplyUpdates, it resends the request after a timeout as well
        /// as after a communication failure.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull becomes an empty string, which the next line wraps. For example, DBNull
            // yields { "" }, the integer 5 yields { 5 }, and an existing object[] is passed
            // unchanged.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] paramsArray = Params is object[] ? (object[])Params : new object[] { Params };
            try
            {
                object result = channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                // Whatever the server writes back into paramsArray is not copied to Params, so
                // after any successful call the caller sees Params as an empty string.
                Params = "";
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object result = channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates and EjecutarSQL, a timeout here leads to a reconnect and
                // a fresh login followed by one resend of the same request, again outside the
                // protection of the later catch clauses.
                InicializaServer();
                object result = channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// The cast sits outside the try, so a Data value that is neither DBNull nor object[]
        /// raises InvalidCastException to the caller without COMException wrapping. DBNull is sent
        /// as { "" }.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] dataArray = !(Data is DBNull) ? (object[])Data : new object[] { "" };
            try
            {
                return channel.AS_DataRequest(ProviderName, dataArray);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return channel.AS_DataRequest(ProviderName, dataArray);
            }
            catch (TimeoutException exception)
            {
                // A timeout is reported without reconnecting, so the next call still goes through
                // the current channel. The same holds in the next three methods.
                throw new COMException(exception.GetType().FullName + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return channel.AS_GetProviderNames();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // Same reconnect-and-resend pattern as AS_DataRequest, with the resend not covered
                // by the later catch clauses.
                InicializaServer();
                return channel.AS_GetProviderNames();
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed by reference through to the service, so any value the server sets is
        /// handed straight back to the COM caller.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return channel.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return channel.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Row is passed as a plain object, without the DBNull or array conversion that
        /// AS_DataRequest applies.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return channel.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return channel.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// The only AS_ method with no reconnect: a communication failure is reported with just its
        /// message, and Params and OwnerData come back by reference as the service left them.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                channel.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Stores the input before calling, so a later InicializaServer replays it even if this
        /// login fails. The cast to object[] sits inside the try, so a wrong input type ends in a
        /// COMException that carries only the message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] dataOut;
                int result = channel.ProgramLogin((object[])p_data_in, out dataOut, out p_txtError);
                p_data_out = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                // Unlike the other methods, a communication failure or timeout during login does
                // not throw. It returns 1, as a refused login does, with p_data_out set to 0 and
                // p_txtError set to the exception message, so InicializaServer throws it.
                p_data_out = 0;
                p_txtError = exception.Message;
                return 1;
            }
            catch (TimeoutException exception)
            {
                p_data_out = 0;
                p_txtError = exception.Message;
                return 1;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as { "" }, and the cast is outside the try, as in AS_DataRequest.
        /// Communication failures are reported as inactivity without any reconnect.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataArray = !(pDataIN is DBNull) ? (object[])pDataIN : new object[] { "" };
            try
            {
                object[] dataOut;
                int result = channel.Generic(dataArray, out dataOut);
                pDataOUT = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Returns the server's date and time. Like the methods that follow it, it reports
        /// communication failures and timeouts with two spaces before the inactivity message and
        /// never reconnects.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return channel.BuscarFechaServidor();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                channel.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object[]. Any other type, DBNull included, fails the cast inside
        /// the try and surfaces as a COMException prefixed with System.InvalidCastException, while
        /// null passes the cast and is sent as null.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] dataOut;
                channel.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                pDataOUT = dataOut;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged, and pDataIN follows the same cast rules
        /// as pArrPrograma in BuscarPathProgramaArreglo.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return channel.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                channel.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// A communication failure leads to a reconnect and one rerun of the same statement, and a
        /// failure of that rerun is not caught by the later clauses.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] dataOut;
                int result = channel.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
                pDataOUT = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] dataOut;
                int result = channel.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
                pDataOUT = dataOut;
                return result;
            }
            catch (TimeoutException exception)
            {
                // The statement is not rerun after a timeout, because it may already have run on
                // the server. The bridge only reconnects and logs in again.
                InicializaServer();
                throw new COMException(exception.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// This rebuilds the channel from the last values passed to Set_Appserver and replays the
        /// last ProgramLogin input. It therefore assumes both have been called at least once,
        /// because before that g_server, g_service and g_data_in are still null.
        /// </summary>
        private void InicializaServer()
        {
            // Set_Appserver aborts the old channel first, then builds a new one from the stored
            // server and service.
            Set_Appserver(g_server, g_service);
            // A result of 1 stops the reconnect here, so the caller's resend never runs. Any other
            // value is treated as a successful login.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Set_Appserver must be called before any other member, because every call goes through
        /// channel, which is null until this method runs. The arguments are stored so that
        /// InicializaServer can rebuild the channel later.
        /// </summary>
        public void Set_Appserver(string server, string service)
        {
            g_server = server;
            g_service = service;
            // Each call creates a new channel, and the previous channel is aborted here.
            if (channel != null)
            {
                ((IClientChannel)channel).Abort();
            }
            // If ServiceWrapper throws, g_server and g_service already hold the new values while
            // channel still refers to the aborted channel.
            channel = new ServiceWrapper<IKBpGadocWCF>(server, service).Channel;
        }

        /// <summary>
        /// Does nothing before Set_Appserver has run, since channel is still null then.
        /// </summary>
        public void Dispose()
        {
            if (channel != null)
            {
                // Calling Close on a faulted WCF channel throws, so a faulted channel is aborted
                // instead, and a channel in any other state is closed normally.
                if (((IClientChannel)channel).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)channel).Abort();
                }
                else
                {
                    ((IClientChannel)channel).Close();
                }
            }
        }
    }
}
