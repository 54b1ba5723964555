/*
 * OPC UA identity token types, user token types and value ranks, each with an explicit numeric
 * value.
 */
namespace LibUA.Core;

public enum UserIdentityTokenType : uint
{
    Anonymous = 321u,
    UserNameIdentityToken = 324u
}

public enum UserTokenType
{
    Anonymous = 0,
    UserName = 1,
    Certificate = 2,
    IssuedToken = 3
}

public enum ValueRank
{
    OneOrMoreDimensions = 0,
    OneDimension = 1,
    Scalar = -1,
    Any = -2,
    ScalarOrOneDimension = -3
}
