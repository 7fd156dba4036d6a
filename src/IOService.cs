/*
 * Runs actions posted from any thread on whichever thread calls Poll. Poll copies and clears the
 * queue under the lock, so actions posted meanwhile wait for the next Poll, and an action that
 * throws is logged without stopping the rest.
 */
using System;
using System.Collections.Generic;

namespace jalberio
{
		// 任意线程投递，Poll在调用者线程中执行
		public class IOService
		{
				List<Action<IOService>>		posted_ = new List<Action<IOService>>();

				public void Post(Action<IOService> act)
				{
						lock(posted_)
						{
								posted_.Add(act);
						}
				}

				public void Poll()
				{
						List<Action<IOService>> acts;
						lock(posted_)
						{
								acts = new List<Action<IOService>>(posted_);
								posted_.Clear();
						}

						foreach(Action<IOService> act in acts)
						{
								try
								{
										act(this);
								}
								catch(Exception ex)
								{
										LogSystem<SystemLog>.Error("io service action failed! {0}", ex);
								}
						}
				}
		} // endof class IOService
} // endof namespace
