/*
 * Sends one HTTP/1.1 request over a raw TCP socket and parses the response headers itself. The
 * constructor resolves the host, connects and, for https, wraps the connection in TLS. Extra
 * headers can then be added with SetRequestHeader before FetchResponse writes the request and
 * reads the headers. GetResponseStream hands back that same stream, now positioned at the body,
 * and Dispose closes it and drops both header tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UnityEngine;

namespace Valleto.Net
{
    public class Request : IDisposable
    {
        private Uri _uri;
        private string _method;
        private Stream _stream;
        private Dictionary<string, object> _response_headers;
        /// <summary>
        /// Created on the first SetRequestHeader call; while it is null, no extra headers are sent.
        /// </summary>
        private Dictionary<string, object> _request_headers;
        public int Timeout;

        public Request(string url) : this(new Uri(url), "GET") {}

        public Request(Uri uri) : this(uri, "GET") {}

        public Request(string url, string method) : this(new Uri(url), method) {}

        public Request(Uri uri, string method)
        {
            _uri = uri;
            _method = method;
            var http_socket = new Socket(
                AddressFamily.InterNetwork,
                SocketType.Stream,
                ProtocolType.Tcp
                );

            // resolveDNS returns null when no address fits, and then no connection is made and
            // _stream stays null.
            var ip = resolveDNS(uri.Host);
            if (ip != null) {
                http_socket.Connect(ip, uri.Port);

                var network_stream = new NetworkStream(http_socket, true);
                if (uri.Scheme == Uri.UriSchemeHttps) {
                    var ssl_stream = new SslStream(
                        network_stream,
                        false,
                        validateCertificate
                        );

                    // Checks the server certificate against uri.Host through validateCertificate;
                    // a failed handshake throws.
                    ssl_stream.AuthenticateAsClient(uri.Host);
                    _stream = ssl_stream;
                    return;
                }

                _stream = network_stream;
            }
        }

        public void FetchResponse()
        {
            // The writer is flushed but never disposed, because disposing a StreamWriter closes
            // _stream and the body could then not be read.
            var http_request = new StreamWriter(_stream, Encoding.ASCII);
            http_request.Write(_method + " " + _uri.PathAndQuery + " HTTP/1.1\r\n");
            http_request.Write("Host: " + _uri.Host + "\r\n");
            // The body is read until the server closes the connection, so it must not be kept alive.
            http_request.Write("Connection: close\r\n");

            if (_request_headers != null) {
                foreach (var pair in _request_headers) {
                    http_request.Write(pair.Key + ": " + pair.Value + "\r\n");
                }
            }

            http_request.Write("\r\n");
            http_request.Flush();

            var response_header_bytes = new List<byte>();

            // Reads one byte at a time until CRLF CRLF so the body stays unread in _stream for
            // GetResponseStream. A connection that closes before that ends in an IOException.
            while (true) {
                var next_byte = _stream.ReadByte();
                if (next_byte == -1)
                    throw new IOException("Connection closed before the end of the response headers");
                response_header_bytes.Add((byte)next_byte);
                var header_byte_count = response_header_bytes.Count;

                // 13 and 10 are CR and LF, so this matches the blank line that ends the headers.
                if (header_byte_count > 3 &&
                    response_header_bytes[header_byte_count - 4] == 13 &&
                    response_header_bytes[header_byte_count - 3] == 10 &&
                    response_header_bytes[header_byte_count - 2] == 13 &&
                    response_header_bytes[header_byte_count - 1] == 10)
                    break;
            }

            // Empty entries are dropped, so the trailing blank line adds no header.
            var response_headers = Encoding.ASCII.GetString(response_header_bytes.ToArray()).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            response_header_bytes = null;

            _response_headers = new Dictionary<string, object>();
            // The status line is kept apart from the named headers under this fixed key.
            _response_headers.Add("{HTTP_STATUS", response_headers[0]);
            for (var i = 1; i < response_headers.Length; i++) {
                // Splitting at the first colon only keeps later colons in the value: "X: a:b"
                // gives the name "X" and the value "a:b".
                var pair = response_headers[i].Split(new char[] { ':' }, 2);
                pair[1] = pair[1].Trim();

                // Names are upper-cased so that lookups ignore case, and a repeated header becomes
                // a list of its values in arrival order.
                if (_response_headers.ContainsKey(pair[0].ToUpper())) {
                    if (_response_headers[pair[0].ToUpper()] is List<object>) {
                        var vec = (List<object>)_response_headers[pair[0].ToUpper()];
                        vec.Add(pair[1]);
                    } else {
                        List<object> vec = new List<object>();
                        vec.Add(_response_headers[pair[0].ToUpper()]);
                        vec.Add(pair[1]);
                        _response_headers.Remove(pair[0].ToUpper());
                        _response_headers.Add(pair[0].ToUpper(), vec);
                    }
                } else {
                    _response_headers.Add(pair[0].ToUpper(), pair[1]);
                }
            }
        }

        public Stream GetResponseStream()
        {
            return _stream;
        }

        /// <summary>
        /// Upper-cases the name to match the stored keys. For a repeated header the last value
        /// wins, and an absent header throws KeyNotFoundException from the dictionary.
        /// </summary>
        public string GetResponseHeader(string name)
        {
            name = name.ToUpper();
            var obj = _response_headers[name];
            if (obj is List<object>) {
                var vec = (List<object>)obj;
                return (string)vec[vec.Count - 1];
            } else {
                return (string)obj;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (_request_headers == null)
                _request_headers = new Dictionary<string,object>();

            // Dictionary.Add throws on a name that is already set, and headers are sent in the
            // dictionary's enumeration order.
            _request_headers.Add(name, value);
        }

        /// <summary>
        /// Returns the only address when there is exactly one, otherwise the first IPv4 address,
        /// and null when none fits.
        /// </summary>
        private string resolveDNS(string name)
        {
            var dns = Dns.GetHostEntry(name);
            if (dns != null && dns.AddressList != null && dns.AddressList.Length > 0) {
                if (dns.AddressList.Length == 1) {
                    return dns.AddressList[0].ToString();
                } else {
                    foreach (var address in dns.AddressList) {
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                            return address.ToString();
                    }
                }
            }

            return null;
        }

        private static bool validateCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors
        )
        {
            // The connection is accepted only when the certificate has no policy errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public void Dispose()
        {
            // The stream owns the socket, so closing it also ends the connection.
            if (_stream != null)
                _stream.Close();
            // Clearing the field makes a second Dispose skip the close.
            _stream = null;
            _request_headers = _response_headers = null;
        }
    }
}
