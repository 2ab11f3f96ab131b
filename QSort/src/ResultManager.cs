/*
 * Saves a result to a local store and, while OnlineMode is on, to a remote store; it can also
 * upload all locally held results in bulk. SaveResult always writes locally first and reports its
 * outcome through the result's SubmissionTime. Zero ticks means only the local write counts, and a
 * UTC time means the remote store accepted the result. The forceOverwrite flag turns "already
 * exists" exceptions into updates; without it they reach the caller. PurgeResults replays every
 * local result to the remote store without overwriting.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using QsortPCL.Dao;
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using QsortPCL;

namespace QSort
{
    public class ResultManager
    {
        public ResultDAO LocalResultDAO { get; set; }
        public ResultDAO RemoteResultDAO { get; set; }
        /// <summary>
        /// When false, SaveResult skips the remote store, so SubmissionTime stays at zero ticks.
        /// The constructor starts it as true.
        /// </summary>
        public bool OnlineMode { get; set; }


        public ResultManager(ResultDAO localResultDao, ResultDAO remoteResultDao)
        {
            this.LocalResultDAO = localResultDao;
            this.RemoteResultDAO = remoteResultDao;
            this.OnlineMode = true;
        }

        /// <summary>
        /// The Id is assigned here so the result keeps the same Guid through later saves, because
        /// GenerateID only fills an empty Id.
        /// </summary>
        public Result CreateNewResult()
        {
            Result result = new XMLResult();
            GenerateID(result);
            result.StartTime = System.DateTime.Now;
            return result;
        }
        
        public void SaveResult(Result result, bool forceOverwrite)
        {
            GenerateID(result);
            // Reset to zero ticks before any write. The local copy, and any result whose remote
            // step is skipped or fails, then carry Ticks == 0, which SubmitResults reads as
            // "saved, not yet submitted".
            result.SubmissionTime = new DateTime(0);

            // save the results locally
            try
            {
                LocalResultDAO.Create(result);
                Logging.Instance.info("Saved result {0} to local store", result);
            }
            catch (DAOItemExistsException e)
            {
                // The local store already has this result. Without forceOverwrite the exception
                // goes to the caller before the remote store is tried.
                if (!forceOverwrite)
                    throw e;
                else
                {
                    LocalResultDAO.Update(result);
                    Logging.Instance.info("Updated result {0} on local store", result);
                }
            }

            if (OnlineMode)
            {
                // save the results onilne
                try
                {
                    // SubmissionTime is set only after the remote call returns, so any exception
                    // leaves it at zero.
                    RemoteResultDAO.Create(result);
                    Logging.Instance.info("Created result {0} on remote store", result);
                    result.SubmissionTime = System.DateTime.UtcNow;
                }
                catch (DAOItemExistsException e)
                {
                    if (!forceOverwrite)
                        throw e;
                    else
                    {
                        try
                        {
                            RemoteResultDAO.Update(result);
                            Logging.Instance.info("Updated result {0} on remote store", result);
                            result.SubmissionTime = System.DateTime.UtcNow;
                        }
                        catch (DAOFatalException f)
                        {
                            Logging.Instance.warn("Not updating result {0} on server. Saved locally: ", result, f.Message);
                            throw f;
                        }
                    }
                }
                catch (DAOResultAlreadyExistsException e)
                {
                    if (!forceOverwrite)
                        throw e;
                    else
                    {
                        try
                        {
                            // With forceOverwrite this case calls Create again with its second
                            // argument true, rather than Update.
                            RemoteResultDAO.Create(result, true);
                            Logging.Instance.info("Updated result {0} on remote store", result);
                            result.SubmissionTime = System.DateTime.UtcNow;
                        }
                        catch (DAOFatalException f)
                        {
                            Logging.Instance.warn("Not updating result {0} on server. Saved locally: ", result, f.Message);
                            throw f;
                        }
                    }
                }
                catch (DAOFatalException e)
                {
                    // Fatal remote errors are rethrown after logging, and the local copy written
                    // above stays in place.
                    Logging.Instance.warn("Not creating result {0} on server. Saved locally: ", result, e.Message);
                    throw e;
                }
                catch (Exception e)
                {
                    // Any other remote failure is logged and swallowed. The method returns
                    // normally with SubmissionTime still zero, so the result counts as saved
                    // locally only.
                    Logging.Instance.warn("Error submitting results to server: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Returns how many results the remote store newly accepted. numErrors counts failures
        /// since the last success, so two failures in a row abort by throwing. For example, fail,
        /// success, fail gives 1, 0, 1, the loop finishes, and a wrapper is thrown because
        /// lastException is set. Fail, already-exists, fail gives 1, 1, 2 and throws at the third
        /// result, because the exists cases don't reset the count.
        /// </summary>
        public int PurgeResults()
        {
            List<Result> results = LocalResultDAO.list();
            Logging.Instance.info("Purging {0} results to server.", results.Count);
            int purged = 0;
            int numErrors = 0;
            Exception lastException = null;
            Stopwatch watch = new Stopwatch();

            watch.Start();
            foreach (Result r in results)
            {
                try
                {
                    // Without the overwrite flag, so a result the server holds is never replaced.
                    RemoteResultDAO.Create(r);
                    Logging.Instance.info("Submitted new result for user {0}, topic {1} (id={2})", r.User.Id, r.TopicId, r.Id);
                    purged++;
                    numErrors = 0;
                }
                catch (DAOItemExistsException)
                {

                    Logging.Instance.info("Result already submitted. Ignoring (id={0})", r.Id);
                }
                catch (DAOResultAlreadyExistsException)
                {
                    // The server holds a result of this user for this topic, such as its revision.
                    Logging.Instance.info("Result already submitted. Ignoring (id={0})", r.Id);
                }
                catch (Exception e)
                {
                    numErrors++;
                    // AggregateException is unwrapped to its InnerException for logging and
                    // rethrowing.
                    Logging.Instance.error("Error submitting result: {0}", (e is AggregateException) ? ((AggregateException)e).InnerException : e);
                    lastException = e;
                    if (numErrors >= 2)
                    {
                        if (e is AggregateException)
                            throw ((AggregateException)e).InnerException;
                        else
                            throw e;

                    }
                }
            }
            watch.Stop();
            Logging.Instance.info("Submitted {0} new results in {1}ms", purged, watch.ElapsedMilliseconds);
            // Even isolated failures make the whole call throw after the loop, with the purged
            // count in the message.
            if (lastException != null)
            {
                throw new Exception("Submitted " + purged + " new results with some errors", (lastException is AggregateException) ? ((AggregateException)lastException).InnerException : lastException);
            }
            return purged;

        }

        /// <summary>
        /// Fills in a new Guid only when Id is Guid.Empty, so repeated calls keep an existing Id.
        /// Returns the same instance.
        /// </summary>
        public Result GenerateID(Result result)
        {
            if (result.Id == Guid.Empty)
                result.Id = Guid.NewGuid();
            return result;
        }
    }
}
