/*
 * xUnit tests that run the KBpGadoc bridge against the StandInHost server over net.tcp on a
 * loopback port. One host, opened once with no inactivity limit, is shared by most tests, so they
 * use distinct provider names or looser checks to stay independent of each other's data. The tests
 * expect the bridge to turn a null result into DBNull.Value and to report server failures as
 * COMException with the fault text. The inactivity test opens its own host with a one-second limit
 * and sleeps past it between calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using AppServer;
using KBpGadocBD;
using Midas;
using Xunit;

namespace KBpGadocBD.Tests
{
    public class KBpGadocTests
    {
        private const string Inactivity = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        private static readonly Dictionary<string, string> Users = new Dictionary<string, string> { { "admin", "secret" } };
        /// <summary>
        /// Static initializers run in text order, so Port is set before Server opens on it;
        /// swapping these two lines would open the host on port 0.
        /// </summary>
        private static readonly int Port = FreePort();
        private static readonly StandInHost Server = StandInHost.Open(Port, Users, TimeSpan.Zero);

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port, which is read back and
        /// released so a StandInHost can bind it afterwards.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Logs in with the one account in Users; the assertion makes a failed login fail the
        /// calling test right here, not at a later call.
        /// </summary>
        private static KBpGadoc Connect(int port)
        {
            KBpGadoc bridge = new KBpGadoc();
            bridge.Set_Appserver("127.0.0.1:" + port, "KBpGadocWCF");
            object dataOut;
            string error;
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "admin", "secret" }, out dataOut, out error));
            return bridge;
        }

        [Fact]
        public void ProgramLogin_AcceptsAKnownUserAndRefusesAWrongPassword()
        {
            KBpGadoc bridge = new KBpGadoc();
            IKactusBridge kactus = bridge;
            kactus.Set_Appserver("127.0.0.1:" + Port, "KBpGadocWCF");
            object dataOut;
            string error;
            // The wrong password is refused with return code 1 and the server's message, and the
            // same bridge can then log in with the right one.
            Assert.Equal(1, kactus.ProgramLogin(new object[] { "admin", "wrong" }, out dataOut, out error));
            Assert.Equal("Usuario o clave no válidos", error);
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "admin", "secret" }, out dataOut, out error));
            Assert.Equal(new object[] { "admin" }, dataOut);
        }

        [Fact]
        public void AppliedUpdates_ComeBackFromGetRecords()
        {
            IAppServer appServer = Connect(Port);
            object ownerData = null;
            int errorCount;
            Assert.Equal(DBNull.Value, appServer.AS_ApplyUpdates("Apply", new object[] { 1, "Ana" }, 0, out errorCount, ref ownerData));
            appServer.AS_ApplyUpdates("Apply", new object[] { 2, "Luis" }, 0, out errorCount, ref ownerData);
            Assert.Equal(0, errorCount);
            int recsOut;
            object parameters = new object[] { "p" };
            // A Count of -1 asks for every record. The two deltas come back in the order they were
            // applied, each as the array that was sent.
            object records = appServer.AS_GetRecords("Apply", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, records);
            Assert.Equal(2, recsOut);
            Assert.Equal("", parameters);
        }

        [Fact]
        public void ProviderNames_Params_RowAndDataRequests()
        {
            IAppServer appServer = Connect(Port);
            object ownerData = null;
            int errorCount;
            appServer.AS_ApplyUpdates("Names", "x", 0, out errorCount, ref ownerData);
            // Contains rather than Equal, because other tests add their own provider names to the
            // same shared host.
            Assert.Contains("Names", ((string)appServer.AS_GetProviderNames()).Split(','));
            object parameters = new object[] { "p1", 2 };
            appServer.AS_Execute("Execute", "UPDATE", ref parameters, ref ownerData);
            Assert.Equal(new object[] { "p1", 2 }, appServer.AS_GetParams("Execute", ref ownerData));
            Assert.Equal(new object[] { 7, "row" }, appServer.AS_RowRequest("Row", new object[] { 7, "row" }, 1, ref ownerData));
            Assert.Equal(new object[] { "" }, appServer.AS_DataRequest("Data", DBNull.Value));
        }

        [Fact]
        public void KactusBridgeCalls_AnswerFromTheServer()
        {
            IKactusBridge kactus = Connect(Port);
            object dataOut;
            string error;
            // Generic returns the input's length (2 here) and echoes the input in dataOut.
            Assert.Equal(2, kactus.Generic(new object[] { "a", 1 }, out dataOut));
            Assert.Equal(new object[] { "a", 1 }, dataOut);
            Assert.InRange(kactus.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            kactus.ActualizarSalidas("NOM001");
            kactus.BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "", "U", "admin", out dataOut);
            Assert.Equal(2, ((object[])dataOut).Length);
            Assert.Equal(3, kactus.GenerarRMT(new object[] { 1, 2, 3 }));
            kactus.AsignaEmpresa(new object[] { "01" });
            Assert.Equal(0, kactus.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal(new object[] { "SELECT 1" }, dataOut);
            Assert.Equal(1, kactus.EjecutarSQL(new object[] { "" }, out dataOut, out error));
            Assert.Equal("Sentencia SQL vacía", error);
        }

        [Fact]
        public void Dispose_ClosesTheChannel()
        {
            KBpGadoc bridge = Connect(Port);
            bridge.Dispose();
            // After Dispose, any call is expected to fail with COMException rather than reach the
            // server.
            Assert.Throws<COMException>(() => bridge.BuscarFechaServidor());
        }

        [Fact]
        public void CallBeforeLogin_ThrowsTheFaultTextOnly()
        {
            KBpGadoc bridge = new KBpGadoc();
            bridge.Set_Appserver("127.0.0.1:" + Port, "KBpGadocWCF");
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => bridge.AS_GetProviderNames()).Message);
        }

        [Fact]
        public void AfterInactivity_GetRecordsRetriesAndTheOthersReportIt()
        {
            int port = FreePort();
            using (StandInHost.Open(port, Users, TimeSpan.FromSeconds(1)))
            {
                KBpGadoc bridge = Connect(port);
                object ownerData = null;
                int count;
                object parameters = "";
                Thread.Sleep(2000);
                Assert.Equal(new object[0], bridge.AS_GetRecords("Idle", 0, out count, 0, "", ref parameters, ref ownerData));
                // A timeout may come after the server applied the call, so updates and SQL are not
                // resent; the bridge logs in again for the next call.
                Thread.Sleep(2000);
                // The message is the TimeoutException type name followed directly by the
                // inactivity text; the following call then succeeds on the new login.
                Assert.Equal(typeof(TimeoutException).FullName + Inactivity, Assert.Throws<COMException>(() => bridge.AS_ApplyUpdates("Idle", "x", 0, out count, ref ownerData)).Message);
                Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("Idle", "y", 0, out count, ref ownerData));
                object dataOut;
                string error;
                Thread.Sleep(2000);
                // For EjecutarSQL, two spaces stand between the type name and the inactivity text,
                // unlike the other calls.
                Assert.Equal(typeof(TimeoutException).FullName + "  " + Inactivity, Assert.Throws<COMException>(() => bridge.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error)).Message);
                Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
                Thread.Sleep(2000);
                // Each sleep idles the session past the limit again, so AS_GetProviderNames also
                // reports the timeout instead of retrying.
                Assert.Equal(typeof(TimeoutException).FullName + Inactivity, Assert.Throws<COMException>(() => bridge.AS_GetProviderNames()).Message);
            }
        }
    }
}
