/*
 * Runs a job's ThreadFunction on a worker thread and reports progress through flags guarded by one
 * lock. Start calls OnStart on the caller and launches the thread, and Run sets IsDone when
 * ThreadFunction ends. The caller polls Finish, which runs OnFinish unless the job was aborted and
 * then clears IsDone.
 */
using System.Threading;

public class ThreadedJob
{
	private bool m_IsDone = false;
	private object m_Handle = new object();
	private Thread m_Thread = null;
	public bool IsDone
	{
		get
		{
			bool tmp;
			lock (m_Handle)
			{
				tmp = m_IsDone;
			}
			return tmp;
		}
		set
		{
			lock (m_Handle)
			{
				m_IsDone = value;
			}
		}
	}
	private bool m_IsRunning = false;
	public bool IsRunning
	{
		get
		{
			bool tmp;
			lock (m_Handle)
			{
				tmp = m_IsRunning;
			}
			return tmp;
		}
		set
		{
			lock (m_Handle)
			{
				m_IsRunning = value;
			}
		}
	}
	private bool isAborted = false;
	virtual protected void ThreadFunction() { }
	virtual protected void OnStart() { }
	virtual protected void OnFinish() { }
	virtual protected void OnAbort () { }

	/// <summary>
	/// Runs on the worker thread. IsDone is set even after an exception or an abort, which end the
	/// thread.
	/// </summary>
	private void Run()
	{
		try
		{
			ThreadFunction();
		}
		finally
		{
			IsDone = true;
			IsRunning = false;
		}
	}
	virtual public void Start()
	{
		// A second Start while the thread runs is ignored, so only one worker thread exists per
		// job at a time.
		if (IsRunning)
		{ return; }

		IsRunning = true;
		isAborted = false;
		OnStart();

		m_Thread = new Thread(Run);
		m_Thread.Start();
	}
	virtual public void Abort()
	{
		isAborted = true;
		if (m_Thread != null) m_Thread.Abort();
		OnAbort();
		IsRunning = false;
	}
	/// <summary>
	/// Returns true once per completed run, because IsDone is cleared here. Later calls return
	/// false until another run finishes.
	/// </summary>
	virtual public bool Finish()
	{
		if (IsDone)
		{
			if (!isAborted && IsDone)
			{
				OnFinish();
			}
			IsDone = false;
			return true;
		}
		return false;
	}

}//end
