/*
 * Logs API events named by an enum value. ApiLog builds an EventId from the value's number and
 * name and looks the value up in LogLevelMap to get its level. It then writes through ILogger.Log,
 * with or without an exception. Values missing from the map are logged at DEFAULT_LOG_LEVEL.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using MediaIntegration.Domain.Enums;
namespace MediaIntegration.Application.Logger
{
    public static class LoggerExtension
    {
        /// <summary>
        /// LogLevel.None is the highest LogLevel and is meant to switch logging off, so an event
        /// missing from the map gets no usable level.
        /// </summary>
        public const LogLevel DEFAULT_LOG_LEVEL = LogLevel.None;
        /// <summary>
        /// Builds a new dictionary on every read, so each ApiLog call allocates it again and
        /// changes made to the returned map are lost. Lookups use boxed enum equality, so a key
        /// matches only when both the enum type and the value are the same; an equal number from
        /// another enum falls back to the default level.
        /// </summary>
        public static Dictionary<Enum, LogLevel> LogLevelMap
        {
            get
            {
                return new Dictionary<Enum, LogLevel>()
                {
                    { LoggingEvents.OperationIsSucceeded, LogLevel.Information},
                    { LoggingEvents.OperationIsFinished, LogLevel.Information}, 
                    { LoggingEvents.OperationIsFailed, LogLevel.Warning},
                    { LoggingEvents.OperationIsCanceled, LogLevel.Warning},
                    { LoggingEvents.OperationIsInterrupted, LogLevel.Warning},
                    { LoggingEvents.InternalServerError, LogLevel.Critical}, 
                    { LoggingEvents.BadRequest, LogLevel.Error}, 
                    { LoggingEvents.Forbidden, LogLevel.Error}, 
                    { LoggingEvents.NotFound, LogLevel.Error}, 
                    { LoggingEvents.PreconditionFailed, LogLevel.Error}, 
                    { LoggingEvents.ServiceUnavailable, LogLevel.Error}, 
                    { LoggingEvents.Unauthorized, LogLevel.Error}, 
                    { LoggingEvents.SimplifiedState, LogLevel.Debug},
                    { LoggingEvents.SendChanges, LogLevel.Debug},   
                    { LoggingEvents.ApplyChanges, LogLevel.Debug},    
                    { LoggingEvents.RecalculateCostAndDiscounts, LogLevel.Debug}, 
                    { LoggingEvents.CalculateCoeffs, LogLevel.Debug},   
                    { LoggingEvents.CalculateBudget, LogLevel.Debug},   
                    { LoggingEvents.AddingPositions, LogLevel.Debug},   
                    { LoggingEvents.ChangingPositions, LogLevel.Debug},   
                    { LoggingEvents.DeletingPositions, LogLevel.Debug},
                    { LoggingEvents.TSChangingContext, LogLevel.Debug},
                    { LoggingEvents.TSApplyingFilters, LogLevel.Information},   
                    { LoggingEvents.TSCalculatingStats, LogLevel.Information},   
                    { LoggingEvents.TSApplyingSorting, LogLevel.Debug},   
                    { LoggingEvents.TSApplyingPaging, LogLevel.Debug},
                    { LoggingEvents.CalculateMeasuresAndBudget, LogLevel.Debug},  
                    { LoggingEvents.CalculateBaseCosts, LogLevel.Debug},
                    { LoggingEvents.CalculateDiscounts, LogLevel.Debug},   
                    { LoggingEvents.CalculatePlacementMethods, LogLevel.Debug},   
                    { LoggingEvents.CalculateBaseDiscountsAndMarkups, LogLevel.Debug},  
                    { LoggingEvents.CalculateSpecialPositions, LogLevel.Debug},   
                };
            }
        }
        public static void ApiLog(this ILogger @this, System.Enum e, string message = null, params object[] args)
        {
            // Converts the enum to its underlying type and then unboxes to int. This requires an
            // int-based enum: a byte- or long-based one makes the unbox throw
            // InvalidCastException.
            int eventId = (int)System.Convert.ChangeType(e, e.GetTypeCode());
            // Gives null for a value with no named member, such as (LoggingEvents)999, and the
            // EventId then carries no name.
            string eventName = Enum.GetName(e.GetType(), e);
            EventId id = new EventId(eventId, eventName);
            LogLevel level = LogLevelMap.TryGetValue(e, out var l) ? l : DEFAULT_LOG_LEVEL;
            // message is used as a message template that the Microsoft.Extensions.Logging
            // formatter fills from args.
            @this.Log(level, id, message, args);
        }
        /// <summary>
        /// Works like the overload above but also passes the exception to the logger.
        /// </summary>
        public static void ApiLog(this ILogger @this, System.Enum e, Exception ex, string message = null, params object[] args)
        {
            int eventId = (int)System.Convert.ChangeType(e, e.GetTypeCode());
            string eventName = System.Enum.GetName(e.GetType(), e);
            EventId id = new EventId(eventId, eventName);
            LogLevel level = LogLevelMap.TryGetValue(e, out var l) ? l : DEFAULT_LOG_LEVEL;
            @this.Log(level, id, ex, message, args);
        }
    }
}
