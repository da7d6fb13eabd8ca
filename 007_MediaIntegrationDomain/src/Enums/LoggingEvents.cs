namespace MediaIntegration.Domain.Enums
{
    /// <summary>
    /// Event ids for logging. Codes 400 to 503 match HTTP status codes. From 1000 on, each handler
    /// has its own hundred, and steps within it go up by 10, ordered as reached, start, ending,
    /// leave.
    /// </summary>
    public enum LoggingEvents
    {
        Undefined = 0,
        /// <summary>
        /// Represent an event for GetXXXs operation
        /// </summary>
        GetItems = 101,
        /// <summary>
        /// Represent an event for GetXXX operation
        /// </summary>
        GetItem = 102,
        /// <summary>
        /// Represent an event for AddXXX operation
        /// </summary>
        CreateItem = 103,
        /// <summary>
        /// Represent an event for UpdateXXX operation
        /// </summary>
        UpdateItem = 104,
        /// <summary>
        /// Represent an event for DeleteXXX operation
        /// </summary>
        DeleteItem = 105,
        /// <summary>
        /// Represent a response wiht 400-Bad request status code
        /// </summary>
        BadRequest = 400,
        /// <summary>
        /// Represent a response wiht 401-Unauthorized status code
        /// </summary>
        Unauthorized = 401,
        /// <summary>
        /// Represent a response wiht 403-Forbidden status code
        /// </summary>
        Forbidden = 403,
        /// <summary>
        /// Represent a response wiht 404-Not found status code
        /// </summary>
        NotFound = 404,
        /// <summary>
        /// Represent a response wiht 412-Precondition failed status code
        /// </summary>
        PreconditionFailed = 412,
        /// <summary>
        /// Represent a response wiht 500-Internal server error status code
        /// </summary>
        InternalServerError = 500,
        /// <summary>
        /// Represent a response wiht 503-Service unavailable status code
        /// </summary>
        ServiceUnavailable = 503,
        /// <summary>
        /// Represent a Handler
        /// </summary>
        ReachedAuthHandler = 1000,
        /// <summary>
        /// Represent an event when a REST request is received
        /// </summary>
        OnStartAuthHandler = 1010,
        /// <summary>
        /// Represent an event before the final response is send
        /// </summary>
        OnEndingAuthHandler = 1020,
        /// <summary>
        /// Last event before control leaves the auth handler.
        /// </summary>
        BeforeLeaveAuthHandler = 1030,
        /// <summary>
        /// Represent an EndPoint
        /// </summary>
        ReachedEndPoint = 1100,
        /// <summary>
        /// Events while the endpoint sends a command and gets its reply, in this order.
        /// </summary>
        OnStartSendingCommand = 1110,
        CommandResponseReceived = 1120,
        /// <summary>
        /// Last event before control leaves the endpoint.
        /// </summary>
        BeforeLeaveEndPoint = 1130,
        /// <summary>
        /// Represent a Handler
        /// </summary>
        ReachedLoggingHandler = 1200,
        /// <summary>
        /// Represent an event when a REST request is received
        /// </summary>
        OnStartLoggingHandler = 1210,
        /// <summary>
        /// Represent an event before the final response is send
        /// </summary>
        OnEndingLoggingHandler = 1220,
        /// <summary>
        /// Last event before control leaves the logging handler.
        /// </summary>
        BeforeLeaveLoggingHandler = 1230,
        /// <summary>
        /// Represent a Handler
        /// </summary>
        ReachedValidationHandler = 1300,
        /// <summary>
        /// Represent an event when a REST request is received
        /// </summary>
        OnStartValidationHandler = 1310,
        /// <summary>
        /// Represent an event before the final response is send
        /// </summary>
        OnEndingValidationHandler = 1320,
        /// <summary>
        /// Last event before control leaves the validation handler.
        /// </summary>
        BeforeLeaveValidationHandler = 1330,
        /// <summary>
        /// Represent a Handler
        /// </summary>
        ReachedCommandHandler = 1400,
        /// <summary>
        /// Represent an event when a REST request is received
        /// </summary>
        OnStartCommandHandler = 1410,
        /// <summary>
        /// Represent an event before the final response is send
        /// </summary>
        OnEndingCommandHandler = 1420,
        /// <summary>
        /// Last event before control leaves the command handler.
        /// </summary>
        BeforeLeaveCommandHandler = 1430,
    }
}
