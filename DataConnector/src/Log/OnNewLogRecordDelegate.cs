/*
 * Defines the callback signature for passing each new log record, as a string, to a subscriber.
 */
using DataConnector;

namespace Log
{
    public delegate void OnNewLogRecordDelegate(string logRecord);
}
