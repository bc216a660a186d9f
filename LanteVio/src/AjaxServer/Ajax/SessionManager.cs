/*
 * Keeps an in-memory list of sessions with GUID-string IDs, guarded by a lock on that list. Find
 * refreshes a session's last-access time. Sessions idle for over 24 hours are dropped whenever a
 * session is created or the active count is read. When a positive cap is reached, creation evicts
 * the least recently accessed session with at most one call, or else the least recently accessed
 * session overall.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.AjaxServer.Ajax
{
	public class SessionManager
	{
		private List<Session> _Sessions = new List<Session>();

		/// <summary>
		/// Zero or negative means there is no cap on the session count.
		/// </summary>
		private int _MaxCount;

		public SessionManager(int maxCount)
		{
			_MaxCount = maxCount;
		}

		public Session Find(string id)
		{
			lock (_Sessions)
			{
				foreach (Session session in _Sessions)
				{
					if (session.ID == id)
					{
						session.LastAccess = DateTime.Now;
						return session;
					}
				}

				return null;
			}
		}

		private void ExpireAll()
		{
			lock (_Sessions)
				_Sessions.RemoveAll(
					delegate(Session session) { return (DateTime.Now - session.LastAccess).TotalHours > 24; });
		}

		public void Expire(Session session)
		{
			lock (_Sessions)
				_Sessions.Remove(session);
		}

		private static List<Session> GetSingleAccessSessions(List<Session> sessions)
		{
			return sessions.FindAll(delegate(Session session) { return session.CallCount <= 1; });
		}

		private static void SortSessionOldestFirst(List<Session> sessions)
		{
			sessions.Sort(delegate(Session s1, Session s2) { return s1.LastAccess.CompareTo(s2.LastAccess); });
		}

		public Session CreateSession()
		{
			ExpireAll();

			Session session = new Session();
			session.ID = Guid.NewGuid().ToString();
			session.LastAccess = DateTime.Now;

			lock (_Sessions)
			{
				if (_MaxCount > 0 && _Sessions.Count >= _MaxCount && _Sessions.Count > 0)
				{
					List<Session> singleAccess = GetSingleAccessSessions(_Sessions);

					if (singleAccess.Count > 0)
					{
						SortSessionOldestFirst(singleAccess);
						_Sessions.Remove(singleAccess[0]);
					}
					else
					{
						// Sorts the shared list itself, so index 0 is then the session accessed
						// longest ago.
						SortSessionOldestFirst(_Sessions);
						_Sessions.RemoveAt(0);
					}
				}

				_Sessions.Add(session);
			}

			return session;
		}

		public int ActiveSessions
		{
			get
			{
				ExpireAll();
				return _Sessions.Count;
			}
		}
	}
}
