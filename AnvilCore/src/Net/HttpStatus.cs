/*
 * Holds a fixed, read-only catalogue of HTTP status entries and answers lookups against it. Each
 * entry is built through S, which works out the category from the hundreds digit and fills in RFC
 * 9110 unless another document is named. The list is created once, when the type is first used,
 * and nothing changes it afterwards. Find returns the entry with an exact code. Search either
 * matches codes by a short numeric prefix such as "4xx", or requires every typed word to appear
 * somewhere in an entry, with name matches listed first.
 */
using System.Globalization;

namespace Anvil.Core.Net;

/// <summary>One numbered outcome an HTTP server may give a browser, with what it means in plain words.</summary>
/// <param name="Code">The number itself, such as 404.</param>
/// <param name="Name">The official name, such as "Not Found".</param>
/// <param name="Meaning">What the number tells you, written for a person.</param>
/// <param name="Category">One of the five ranges of hundreds: information, success, redirection, client error, server error.</param>
/// <param name="Rfc">The document that defines the code; 9110 is the current core of HTTP.</param>
public sealed record HttpStatusCode(int Code, string Name, string Meaning, string Category, string Rfc);

/// <summary>
/// The HTTP status codes a person meets, with a plain-words line under each name: the three-digit numbers a server sends back
/// with every page, behind the familiar 404. The names and meanings follow RFC 9110, which is where most of them are defined.
/// </summary>
public static class HttpStatus
{
    /// <summary>
    /// Entries are in ascending code order, and Search and Find both keep that order. Each code
    /// appears once, so Find's first match is the only match. The category text comes from
    /// CategoryOf, so an entry's number alone decides which of the five groups it is listed under.
    /// </summary>
    public static IReadOnlyList<HttpStatusCode> All { get; } = new HttpStatusCode[]
    {
        S(100, "Continue", "The server has received the request headers and the client should go ahead and send the body."),
        S(101, "Switching Protocols", "The server agrees to change protocol as the client asked, for example to WebSocket."),
        S(102, "Processing", "The server has accepted the request and is still working on it. Used by WebDAV; rarely seen today.", rfc: "RFC 2518"),
        S(103, "Early Hints", "Sent before the real response so the browser can start loading linked resources early.", rfc: "RFC 8297"),

        S(200, "OK", "The request succeeded and the response holds the result."),
        S(201, "Created", "The request succeeded and a new resource was created; its address is usually in the Location header."),
        S(202, "Accepted", "The request was accepted for processing, but the work has not finished and may still fail."),
        S(203, "Non-Authoritative Information", "The request succeeded, but a proxy changed the response on its way from the origin server."),
        S(204, "No Content", "The request succeeded and there is nothing to send back. Common after a save or delete."),
        S(205, "Reset Content", "The request succeeded and the client should clear the form or view that sent it."),
        S(206, "Partial Content", "Only the part of the resource asked for with a Range header is being sent. Used for resumed downloads and video seeking."),
        S(207, "Multi-Status", "The body holds several separate status codes, one for each of several operations. Used by WebDAV.", rfc: "RFC 4918"),
        S(208, "Already Reported", "Inside a WebDAV multi-status reply: these members were already listed earlier and are not repeated.", rfc: "RFC 5842"),
        S(226, "IM Used", "The response is the result of applying one or more changes (deltas) to the current version of the resource.", rfc: "RFC 3229"),

        S(300, "Multiple Choices", "There is more than one possible response and the client or the person should pick one."),
        S(301, "Moved Permanently", "The resource has a new permanent address, given in the Location header. Clients and search engines should use it from now on."),
        S(302, "Found", "The resource is temporarily at another address. Many clients change a POST into a GET when following it; use 307 to prevent that."),
        S(303, "See Other", "The result can be found at another address, which should be fetched with GET. Typical after a form is submitted."),
        S(304, "Not Modified", "The copy the client already has is still current, so nothing is sent again."),
        S(305, "Use Proxy", "The resource must be reached through a proxy. Deprecated for security reasons and ignored by browsers."),
        S(307, "Temporary Redirect", "The resource is temporarily at another address, and the request must be repeated there with the same method and body."),
        S(308, "Permanent Redirect", "The resource has a new permanent address, and the request must be repeated there with the same method and body."),

        S(400, "Bad Request", "The server could not understand the request, usually because it is malformed or has invalid values."),
        S(401, "Unauthorized", "The request needs authentication: no valid credentials were supplied. Despite the name, it means \"not signed in\"."),
        S(402, "Payment Required", "Reserved for future use. Some services use it to say that payment or a paid plan is needed."),
        S(403, "Forbidden", "The server understood the request and knows who is asking, but that user is not allowed to do this."),
        S(404, "Not Found", "Nothing exists at this address, or the server does not want to reveal that it does."),
        S(405, "Method Not Allowed", "The address exists but does not support this method (for example POST to a read-only resource). The Allow header lists what it does support."),
        S(406, "Not Acceptable", "The server cannot produce a response in any of the formats the client said it accepts."),
        S(407, "Proxy Authentication Required", "A proxy between the client and the server needs the client to authenticate first."),
        S(408, "Request Timeout", "The server gave up waiting for the client to finish sending the request."),
        S(409, "Conflict", "The request clashes with the current state of the resource, for example an edit based on an out-of-date version."),
        S(410, "Gone", "The resource used to exist and has been removed for good. Unlike 404, this is known to be permanent."),
        S(411, "Length Required", "The server needs a Content-Length header and the request did not have one."),
        S(412, "Precondition Failed", "A condition in the request headers (such as If-Match) was not met, so the request was not carried out."),
        S(413, "Content Too Large", "The request body is bigger than the server is willing to accept. Formerly called Payload Too Large."),
        S(414, "URI Too Long", "The address in the request is longer than the server is willing to handle."),
        S(415, "Unsupported Media Type", "The server does not accept the format of the request body, as declared in Content-Type."),
        S(416, "Range Not Satisfiable", "The part of the resource asked for with a Range header lies outside it."),
        S(417, "Expectation Failed", "The server cannot meet the requirement in the request's Expect header."),
        S(418, "I'm a teapot", "An April Fools' joke from 1998: a teapot refuses to brew coffee. Not a real status, but the number is reserved so it will never be reused.", rfc: "RFC 2324"),
        S(421, "Misdirected Request", "The request reached a server that is not set up to answer for this host name. The client may retry on a new connection."),
        S(422, "Unprocessable Content", "The request is well formed, but its contents fail validation, for example a required field is missing."),
        S(423, "Locked", "The resource is locked and cannot be changed. Used by WebDAV.", rfc: "RFC 4918"),
        S(424, "Failed Dependency", "The request failed because an earlier request it depended on failed. Used by WebDAV.", rfc: "RFC 4918"),
        S(425, "Too Early", "The server will not risk processing a request sent in TLS early data, because it could be a replay. The client should try again.", rfc: "RFC 8470"),
        S(426, "Upgrade Required", "The server refuses this protocol and tells the client which one to switch to in the Upgrade header."),
        S(428, "Precondition Required", "The server insists that the request be conditional (for example with If-Match) to prevent lost updates.", rfc: "RFC 6585"),
        S(429, "Too Many Requests", "The client has sent too many requests in a given time (rate limiting). Retry-After may say how long to wait.", rfc: "RFC 6585"),
        S(431, "Request Header Fields Too Large", "The headers, often the cookies, are too big for the server to process.", rfc: "RFC 6585"),
        S(451, "Unavailable For Legal Reasons", "The resource cannot be shown because of a legal demand, such as a court order or government block.", rfc: "RFC 7725"),

        S(500, "Internal Server Error", "Something went wrong on the server and it has no more specific message. Usually a bug or an unhandled error."),
        S(501, "Not Implemented", "The server does not support what is needed to fulfil the request, such as the method used."),
        S(502, "Bad Gateway", "A gateway or proxy received an invalid response from the server behind it."),
        S(503, "Service Unavailable", "The server cannot handle the request right now, usually because it is overloaded or down for maintenance."),
        S(504, "Gateway Timeout", "A gateway or proxy did not get a response in time from the server behind it."),
        S(505, "HTTP Version Not Supported", "The server does not support the HTTP version used in the request."),
        S(506, "Variant Also Negotiates", "A configuration error on the server: the chosen variant of the resource itself tries to negotiate content.", rfc: "RFC 2295"),
        S(507, "Insufficient Storage", "The server has no room to store what is needed to complete the request. Used by WebDAV.", rfc: "RFC 4918"),
        S(508, "Loop Detected", "The server found an endless loop while processing the request. Used by WebDAV.", rfc: "RFC 5842"),
        S(510, "Not Extended", "The request needs further extensions that it did not include. Obsolete.", rfc: "RFC 2774"),
        S(511, "Network Authentication Required", "The client must sign in to the network first, as on a hotel or cafe Wi-Fi login page.", rfc: "RFC 6585"),
    };

    /// <summary>
    /// This is a const, not a static field, because it is the default value of S's rfc parameter,
    /// and default parameter values must be compile-time constants. Being a const also means All's
    /// initializer, which runs S before any later static field would be set, still sees the text.
    /// </summary>
    private const string R9110 = "RFC 9110";

    /// <summary>
    /// Integer division keeps only the hundreds digit: 404 / 100 is 4, giving "Client error". The
    /// discard arm catches 5 and also any other result, so a code such as 600 or 99 would be
    /// labelled "Server error". Every code in the list lies between 100 and 511, so in practice
    /// only 5xx codes reach that arm.
    /// </summary>
    private static string CategoryOf(int code) => (code / 100) switch
    {
        1 => "Informational",
        2 => "Success",
        3 => "Redirection",
        4 => "Client error",
        _ => "Server error",
    };

    // The category follows from the number and most entries come from RFC 9110, so the entries carry only what differs from the norm.
    private static HttpStatusCode S(int code, string name, string meaning, string rfc = R9110) => new(code, name, meaning, CategoryOf(code), rfc);

    /// <summary>The status of a given number, or null if the list holds none for it.</summary>
    public static HttpStatusCode? Find(int code) => All.FirstOrDefault(s => s.Code == code);

    /// <summary>Matches by number prefix, or by word in the name, meaning, category, number or RFC.</summary>
    public static IReadOnlyList<HttpStatusCode> Search(string query)
    {
        // A null query is treated as empty, and surrounding whitespace is dropped, so "  404 "
        // behaves exactly like "404".
        var q = (query ?? "").Trim();
        // An empty query returns the All list itself rather than a copy. Every other path builds a
        // new list.
        if (q.Length == 0) return All;

        // Up to three digits, optionally followed by x or *, match by prefix: "4" or "4xx" lists every client error.
        var digits = q.TrimEnd('x', 'X', '*');
        // The query must be at most three characters, and what remains after trailing x, X or * is
        // stripped must be one to three ASCII digits. "4xx" leaves "4" and lists 400 to 451. "40"
        // lists 400 to 409. "404" lists only 404. "4xxx" is four characters long, and "xx" leaves
        // no digits, so both go to the word search below. "0" passes this check but no code starts
        // with it, so the result is empty. Codes are formatted with the invariant culture and
        // compared ordinally, so the current locale cannot change the digits being compared.
        if (digits.Length is >= 1 and <= 3 && digits.Length + 3 >= q.Length && q.Length <= 3 && digits.All(c => c is >= '0' and <= '9'))
            return All.Where(s => s.Code.ToString(CultureInfo.InvariantCulture).StartsWith(digits, StringComparison.Ordinal)).ToList();

        // A null separator array makes Split break on any whitespace character, and
        // RemoveEmptyEntries discards the gaps between repeated spaces. The query was trimmed and
        // is not empty at this point, so there is always at least one word.
        var words = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Every word has to match, but each word may match a different field. For "404 found",
        // "404" equals the code of 404 and "found" is in its name. A number matches a code only as
        // a whole word, but it can also match inside the RFC text, so "6585" finds 428, 429, 431
        // and 511. Fields are combined freely, so "client error" also finds 511: its meaning
        // mentions the client and its category contains "error". The OrderBy puts entries whose
        // name holds all the words first. Because OrderBy is stable, each of the two groups keeps
        // the list's code order.
        return All.Where(s => words.All(w =>
                s.Name.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                s.Meaning.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                s.Category.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                s.Code.ToString(CultureInfo.InvariantCulture) == w ||
                s.Rfc.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(s => words.All(w => s.Name.Contains(w, StringComparison.OrdinalIgnoreCase)) ? 0 : 1)
            .ToList();
    }
}
