namespace MediaIntegration.Domain.Enums
{
    /// <summary>
    /// Event ids for logging. Codes 101 on name operations on items, 201 on the outcome of an
    /// operation, 301 on the steps of a media plan calculation, each group counting up by one.
    /// Codes 400 to 503 match HTTP status codes; codes 600 on are background work and outgoing
    /// calls. From 1000 on, each handler has its own hundred, and steps within it go up by 10,
    /// ordered as reached, start, ending, leave.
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
        GenerateItems = 106,
        InsertItem = 107,
        InsertRequest = 108,
        ViewRequest = 109,
        MediaItemCreate = 110,
        UpdateMediaItem = 111,
        MediaItemDelete = 112,
        RemoveRelativeMediaItemSpots = 113,
        MediaPlanUpdate = 114,
        UpdatePlayerMediaPlan = 115,
        ClmMediaPlanCreateUpdate = 116,
        ClmMediaPlanChangeStatus = 117,
        ClmMediaPlanDelete = 118,
        Subscription = 119,
        Unsubscription = 120,
        OperationIsSucceeded = 201,
        OperationIsFinished = 202,
        OperationIsFailed = 203,
        OperationIsCanceled = 204,
        OperationIsInterrupted = 205,
        SimplifiedState = 301,
        SendChanges = 302,
        ApplyChanges = 303,
        RecalculateCostAndDiscounts = 304,
        CalculateCoeffs = 305,
        CalculateBudget = 306,
        AddingPositions = 307,
        ChangingPositions = 308,
        DeletingPositions = 309,
        TSChangingContext = 310,
        TSApplyingFilters = 311,
        TSCalculatingStats = 312,
        TSApplyingSorting = 313,
        TSApplyingPaging = 314,
        CalculateMeasuresAndBudget = 315,
        CalculateBaseCosts = 316,
        CalculateDiscounts = 317,
        CalculatePlacementMethods = 318,
        CalculateBaseDiscountsAndMarkups = 319,
        CalculateSpecialPositions = 320,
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
        ApplicationError = 600,
        CacheUpdater = 601,
        ResetMediaPlanFromReserveCacheError = 602,
        SendTelemetry = 603,
        HttpMessageSend = 604,
        InvalidHeader = 605,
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
