// Stand-in for the Hikvision terminal's SDK port (ApiPort): a small line protocol over TCP that the managed
// CHCNetSDK stand-in (stubs/HikvisionSdk) speaks. Lines are tab separated:
//   client: LOGIN <login> <password>   -> OK <serial> | ERR <error code>
//   client: ALARM                      -> OK, then the terminal pushes one line per access event:
//   terminal: ACS <major> <minor> <yyyy-MM-dd HH:mm:ss> <cardNo> <employeeNo>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace HikvisionDevice
{
    /// <summary>
    /// Listens on one TCP endpoint and runs each connection as its own session on the thread pool.
    /// A session that logs in with the configured pair and then sends ALARM has its writer added to
    /// a shared subscriber list. Under a lock, Publish writes each event line to that list and
    /// drops writers that throw. Dispose stops listening and closes every subscriber.
    /// </summary>
    public class SdkChannel : IDisposable
    {
        // NET_DVR_PASSWORD_ERROR
        private const int PasswordError = 1;

        private readonly TcpListener _listener;
        private readonly string _login;
        private readonly string _password;
        private readonly string _serial;
        private readonly List<StreamWriter> _subscribers = new List<StreamWriter>();

        public SdkChannel(string ip, int port, string login, string password, string serial)
        {
            _listener = new TcpListener(IPAddress.Parse(ip), port);
            _login = login;
            _password = password;
            _serial = serial;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Accept);
        }

        /// <summary>Отдаёт событие всем подписанным на тревоги</summary>
        public void Publish(TerminalEvent ev)
        {
            var line = string.Join("\t", "ACS", ev.Major, ev.Minor, ev.Time.ToString("yyyy-MM-dd HH:mm:ss"), ev.CardNo, ev.EmployeeNo ?? "");
            lock (_subscribers)
            {
                foreach (var subscriber in _subscribers.ToArray())
                {
                    try
                    {
                        subscriber.WriteLine(line);
                    }
                    catch (IOException)
                    {
                        _subscribers.Remove(subscriber);
                    }
                    catch (ObjectDisposedException)
                    {
                        _subscribers.Remove(subscriber);
                    }
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_subscribers)
            {
                foreach (var subscriber in _subscribers)
                    subscriber.Dispose();
                _subscribers.Clear();
            }
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Session(tcp));
            }
        }

        private void Session(TcpClient tcp)
        {
            var stream = tcp.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var loggedIn = false;
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split('\t');
                    if (parts[0] == "LOGIN" && parts.Length == 3)
                    {
                        loggedIn = parts[1] == _login && parts[2] == _password;
                        writer.WriteLine(loggedIn ? "OK\t" + _serial : "ERR\t" + PasswordError);
                    }
                    else if (parts[0] == "ALARM" && loggedIn)
                    {
                        lock (_subscribers)
                        {
                            writer.WriteLine("OK");
                            _subscribers.Add(writer);
                        }
                    }
                    else
                    {
                        writer.WriteLine("ERR\t" + (loggedIn ? 17 : 3));
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (_subscribers)
                    _subscribers.Remove(writer);
                tcp.Close();
            }
        }
    }
}
