/*
 * Runs an application's life cycle. Start initializes the shared System and then the subclass's
 * Init, and starts a background console reader. Run calls System and subclass updates every 100 ms
 * until Stop sets quit_. Console lines go to System.Post, which feeds the IO service that
 * System.Instance.Update polls from Run's loop.
 */
using System;
using System.Threading;


namespace jalberio
{
		public class Application
		{		
				string	name_;
				bool			need_config_;
				EndportType		endpoint_;
				bool			quit_ = false;
				Thread			cmd_thread_;
				public Application ( string app_name , bool need_config, EndportType endport_tpye  =EndportType.EndportCoroutine)
				{
						name_		 	= app_name;
						need_config_	= need_config;
						endpoint_		= endport_tpye;
				}

				public virtual void HandleCommand(string cmd)
				{	
				}
		
				public virtual void Init()
				{	
				}
				
				void RunCommand()
				{
						while(!quit_)
						{
								try
								{
									string cmd = Console.ReadLine();
									System.Instance.Post( (s)=>
									{
											try
											{ 
													this.HandleCommand(cmd);
											}
											catch(Exception ex)
											{ LogSystem<SystemLog>.Error("handle command failed! {0}",ex ); }
									});
									// The null that marks end of input is posted before this
									// check, so HandleCommand receives null once before the reader
									// stops.
									if(cmd == null) break;

								}
								catch(Exception e)
								{
									LogSystem<SystemLog>.Error("read command failed! {0}",e ); 									
								}
						}
				}

				public bool Start()
				{
						try
						{	
								System.Instance.Init(name_,need_config_,endpoint_);
								
								Init();
								
								cmd_thread_ = new Thread(this.RunCommand);
								// A background thread blocked in ReadLine does not keep the
								// process alive.
								cmd_thread_.IsBackground = true;
								cmd_thread_.Start();
						}
						catch( runtime_exception e )
						{
								// Framework exceptions are logged with their fields as JSON; this
								// catch must stay ahead of the general Exception one, since
								// runtime_exception derives from Exception.
								LogSystem<SystemLog>.Error("start failed! "+ e.GetType().Name+":"+ Serializer.ToJson(e.GetType(),e) );
								return false;
						}
						catch(Exception ex)
						{
								LogSystem<SystemLog>.Error("start failed! {0}", ex );
								return false;
						}		
						return true;
				}
		
				public void Run()
				{
						while(!quit_)
						{
								try
								{
										System.Instance.Update();
										Update();
										Thread.Sleep(100);

								}
								catch(Exception ex)
								{ LogSystem<SystemLog>.Error("Run Update failed! {0}",ex ); }
						}
				}
				
				public void Stop()
				{
						// Only the first call stops System, whose Stop nulls the endport and
						// network parts it uses.
						if(quit_) return;
						LogSystem<SystemLog>.Info("stop!" );
						quit_ = true;
						try
						{
								System.Instance.Stop();
						} 
						catch(Exception ex)
						{
								LogSystem<SystemLog>.Error("stop failed! {0}", ex );
						}
				}
				
				public virtual void Update()
				{
				}
		}
}
