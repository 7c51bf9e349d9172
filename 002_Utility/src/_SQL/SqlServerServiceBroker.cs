/*
 * Sends request and reply messages through SQL Server stored procedures uspQSend, uspQRead and
 * uspQReply. SBClient.Send passes content to uspQSend and returns the answer it outputs. SBServer
 * starts a background thread in its constructor that repeatedly runs uspQRead on one open
 * connection and turns each message into an SBServerRequestEvent. The event goes to RequestEvent,
 * and the Reply set by the handler is then sent back through uspQReply on a new connection.
 * Requests are handled one at a time on that reader thread.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using BelroMex.General;

namespace BelroMex.SqlServerServiceBroker
{
    public class SBBase
    {
        public string QueueName { get; private set; }
        /// <summary>
        /// In seconds, as SqlCommand.CommandTimeout. It is copied into each command when the
        /// command is created.
        /// </summary>
        public int Timeout { get; set; } = 62000;

        public SBBase(string queueName, string connectionString)
        {
            QueueName = queueName;
            ConnectionString = connectionString;
        }

        protected string ConnectionString { get; set; }

        /// <summary>
        /// The connection is returned already open, and the caller owns and disposes it.
        /// </summary>
        protected SqlConnection CreateConnection()
        {
            var c = new SqlConnection(ConnectionString);
            c.Open();
            return c;
        }

        protected SqlCommand CreateCommand(SqlConnection connection)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandTimeout = Timeout;

            return cmd;
        }
    }

    public class SBClient : SBBase
    {
        public SBClient(string queueName, string connectionstring)
            : base(queueName, connectionstring)
        {
        }

        public string Send(string content)
        {
            string answer = null;

            using (SqlConnection c = CreateConnection())
            {
                using (SqlCommand cmd = CreateCommand(c))
                {
                    cmd.CommandText = "declare @answer varchar(max); exec uspQSend @queueName, @content, @answer out; select answer=@answer";
                    cmd.Parameters.AddWithValue("@queueName", QueueName ?? "");
                    // Size -1 makes the parameter varchar(max), and null content is sent as an
                    // empty string.
                    cmd.Parameters.Add("@content", SqlDbType.VarChar, -1).Value = content ?? "";

                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // If there are no rows, answer stays null; if there are several, the
                            // last row wins.
                            answer = r.GetString(0);
                        }
                    }
                }
            }

            return answer;
        }
    }

    public class SBServer : SBBase
    {
        public Action<SBServerRequestEvent> RequestEvent { get; set; } = null;

        ProcessEngineQueue<SBServerRequestEvent> mRequestProcessor;
        Thread mRequestHandler;

        public SBServer(string queueName, string connectionstring)
            : base(queueName, connectionstring)
        {

            // Reading starts before the constructor returns, so it can begin before RequestEvent
            // is assigned. The thread is a background thread and does not keep the process alive.
            mRequestHandler = new Thread(RequestHandler);
            mRequestHandler.IsBackground = true;
            mRequestHandler.Name = "SSSB Wait On Request: " + queueName;
            mRequestHandler.Start();
        }

        bool mIsStopped = false;
        public void Stop()
        {
            // The flag is checked between reads, so the thread ends only after the current
            // uspQRead call returns.
            mIsStopped = true;
        }

        public Action<Exception> ErrorEvent { get; set; }

        private void RequestHandler()
        {
            while(!mIsStopped)
            {
                try
                {
                    RequestHandlerInternal();
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    continue;
                }
            }
        }

        private void RequestHandlerInternal()
        {
            using (SqlConnection c = CreateConnection())
            {
                // The command is created once per connection, so a Timeout change takes effect
                // only after a reconnect.
                using (SqlCommand cmd = CreateCommand(c))
                {
                    cmd.CommandText = "declare @content varchar(max), @handle varchar(36); exec uspQRead @queueName, @content out, @handle out; select content=isnull(@content, ''), handle=isnull(@handle, '')";
                    cmd.Parameters.AddWithValue("@queueName", QueueName ?? "");

                    while (c.State == ConnectionState.Open && !mIsStopped)
                    {
                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Column 0 is the content and column 1 is the handle; the query
                                // turns nulls from uspQRead into empty strings.
                                SBServerRequestEvent args = new SBServerRequestEvent(r.GetString(0), r.GetString(1));

                                if (string.IsNullOrEmpty(args.ReplyID))
                                {
                                    // An empty handle means no message was read. The loop then
                                    // runs uspQRead again.
                                    break;
                                }

                                OnNewRequest(args);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A reply is sent even if the handler leaves Reply unset, in which case it is an empty
        /// string. If the handler or the reply throws, the exception goes to ErrorEvent and no
        /// reply is sent.
        /// </summary>
        protected virtual void OnNewRequest(SBServerRequestEvent arg)
        {
            try
            {
                //  a request read before RequestEvent is assigned waits for its handler
                while (RequestEvent == null && !mIsStopped)
                    Thread.Sleep(50);
                RequestEvent?.Invoke(arg);

                using (SqlConnection c = CreateConnection())
                {
                    using (SqlCommand cmd = CreateCommand(c))
                    {
                        cmd.CommandText = "exec uspQReply @replyId, @reply";
                        cmd.Parameters.AddWithValue("@replyId", arg.ReplyID ?? "");
                        cmd.Parameters.Add("@reply", SqlDbType.VarChar, -1).Value = arg.Reply ?? "";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch(Exception ex)
            {
                ErrorEvent?.Invoke(ex);
            }
        }
    }


    public class SBServerRequestEvent
    {
        public string Reply { get; set; } = "";
        public bool IsError { get; set; } = false;

        public SBServerRequestEvent(string request, string replyId)
        {
            Request = request;
            ReplyID = replyId;
        }

        public string Request { get; private set; }

        public string ReplyID { get; private set; }
    }
}
