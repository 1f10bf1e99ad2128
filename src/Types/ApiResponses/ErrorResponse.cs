/*
 * Problem-details error body with an added code, written to JSON as its enum number.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace ALDENO.Types.ApiResponses;

public class ErrorResponse : ProblemDetails
{
    [JsonConverter(typeof(JsonNumberEnumConverter<ErrorCode>))]
    public ErrorCode ErrorCode { get; set; }
}
