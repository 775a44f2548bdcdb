/*
 * Adapts an HttpListener context, request and response to the HttpContext, HttpMessage and
 * HttpResponseBase abstractions, and adds a write-only stream that collects response bytes in
 * memory and hands them to a callback when closed. HttpContextWrapper builds one request wrapper
 * and one response wrapper up front. The wrappers forward most calls directly to the underlying
 * listener objects.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using System.IO;

public sealed class HttpContextWrapper : HttpContext {
  protected HttpListenerContext context;

  protected HttpRequestWrapper request;

  protected HttpResponseWrapper response;

  /// <summary>
  /// Both wrappers are built here once, so every GetRequest or GetResponse call returns the same
  /// instance.
  /// </summary>
  public HttpContextWrapper(HttpListenerContext listenerContext) {
    context = listenerContext;
    request = new HttpRequestWrapper(context.Request);
    response = new HttpResponseWrapper(context.Response);
  }

  public override HttpMessage GetRequest() {
    return request;
  }

  public override HttpResponseBase GetResponse() {
    return response;
  }
}

public sealed class HttpRequestWrapper : HttpMessage {
  protected HttpListenerRequest request;

  public HttpRequestWrapper(HttpListenerRequest listenerRequest) {
    request = listenerRequest;
  }

  public override Stream GetInputStream() {
    return request.InputStream;
  }

  public override long GetContentLength() {
    return request.ContentLength64;
  }

  public override NameValueCollection GetHeaders() {
    return request.Headers;
  }

  /// <summary>
  /// This is not an override, so callers reach it only through an HttpRequestWrapper reference.
  /// </summary>
  public IPEndPoint GetRemoteEndPoint() {
    return request.RemoteEndPoint;
  }

  public override String GetRemoteAddress() {
    return request.RemoteEndPoint.ToString();
  }

  public override String GetRawUrl() {
    return request.RawUrl;
  }

  public override bool HasEntityBody() {
    return request.HasEntityBody;
  }

  public override String GetHttpMethod() {
    return request.HttpMethod;
  }

  public override NameValueCollection GetQueryString() {
    return request.QueryString;
  }

  public override void SetRemoteAddress(String address) {
  }
}

public sealed class HttpResponseWrapper : HttpResponseBase {
  protected HttpListenerResponse response;

  public HttpResponseWrapper(HttpListenerResponse listenerResponse) {
    response = listenerResponse;
  }

  public override NameValueCollection GetHeaders() {
    return response.Headers;
  }

  public override void SetHeaders(NameValueCollection headers) {
  }

  public override int GetStatusCode() {
    return response.StatusCode;
  }

  public override void SetStatusCode(int statusCode) {
    response.StatusCode = statusCode;
  }

  public override void AddHeader(String name, String value) {
    response.AddHeader(name, value);
  }

  public override long GetContentLength64() {
    return response.ContentLength64;
  }

  public override void SetContentLength64(long length) {
    response.ContentLength64 = length;
  }

  public override Stream GetOutputStream() {
    return response.OutputStream;
  }
}

/// <summary>
/// Nothing is sent while writing. Close passes the accumulated bytes and the caller's state object
/// to the callback in one piece.
/// </summary>
public sealed class BufferedResponseStream : Stream {
  private Object state;

  /// <summary>
  /// A counter kept apart from the buffer. SetLength overwrites it without truncating the buffer,
  /// so 10 bytes written and then SetLength(4) report Length 4 while the callback still receives 10
  /// bytes.
  /// </summary>
  private long length;

  private CloseCallback callback;

  private Stream buffer = new MemoryStream();

  public BufferedResponseStream(Object state, CloseCallback callback) {
    this.state = state;
    this.callback = callback;
  }

  /// <summary>
  /// The stream is write-only and forward-only, so seeking, Position and Read all throw.
  /// </summary>
  public override long Seek(long offset, SeekOrigin origin) {
    throw new NotSupportedException();
  }

  /// <summary>
  /// This flushes only the in-memory buffer and does not invoke the callback.
  /// </summary>
  public override void Flush() {
    buffer.Flush();
  }

  public override long Position {
    get {
      throw new NotSupportedException();
    }
    set {
      throw new NotSupportedException();
    }
  }

  public override bool CanRead {
    get {
      return false;
    }
  }

  public override bool CanWrite {
    get {
      return true;
    }
  }

  public override bool CanSeek {
    get {
      return false;
    }
  }

  public override long Length {
    get {
      return length;
    }
  }

  public override void SetLength(long value) {
    length = value;
  }

  public override int Read(byte[] data, int offset, int count) {
    throw new NotSupportedException();
  }

  public override void Write(byte[] data, int offset, int count) {
    buffer.Write(data, offset, count);
    // Length grows by each count, so writes of 5 and 3 bytes give 8.
    length += count;
  }

  public override void Close() {
    // The callback must read or copy the buffer before it returns, because the buffer is closed
    // right after. It arrives positioned after the last written byte, so a reader has to rewind it
    // first. A second Close finds the buffer gone and does nothing.
    if (buffer == null) {
      return;
    }
    callback.Invoke(state, buffer);
    buffer.Close();
    state = null;
    buffer = null;
  }
}
