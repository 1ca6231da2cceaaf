/*
 * Carries a status code, a content type and a body; both strings start empty, not null.
 */
using System.Security.Authentication;

namespace ValroLor
{
    internal sealed class UsSourceResponse { internal int StatusCode; internal string ContentType = "", Body = ""; }
}
