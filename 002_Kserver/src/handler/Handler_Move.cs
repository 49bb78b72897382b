/*
 * Moves one job within the queue: up, down or to a client-given position. The lookup, the move and
 * the save all run under the lock on server.job_.item_, so the job cannot change between finding
 * it and persisting the new order. Unknown users and jobs give ERROR results.
 */
using common;
using Newtonsoft.Json;
using System;
using System.Net;

namespace K_server.handler {
	class Handler_Move : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			string json_s = read_Json(client);
			Response resp = new Response();

			try {
				var req = JsonConvert.DeserializeObject<Request_SJ>(json_s);
				handle_Ex(server, cmd, req, client, resp);

			} catch (Exception ex) {
				resp.res_ = Response.EXCEPTION;
				resp.msg_ = ex.Message;
			}

			write_Response(resp, server, client);
		}

		private void handle_Ex(MyWebServer server, string cmd, Request_SJ req, HttpListenerContext client, Response res) {
			var user_i = server.users_.find(req.login_);
			if (user_i == null) {
				res.res_ = Response.ERROR;
				res.msg_ = Response.USER_NOT_FOUND;

				return;
			}

			var is_admin = req.password_ == server.admin_password_;

			// The same lock object is used by the other job handlers. Holding it until save_ keeps
			// the order that is saved equal to the order that was changed.
			lock (server.job_.item_) {
				var job_i = server.job_.find_(req.job_.login_, req.job_.uuid_);
				if (job_i == null) {
					res.res_ = Response.ERROR;
					res.msg_ = Response.JOB_NOT_FOUND;

					return;
				}

				if (Request_Common.MOVE_UP == cmd) {
					// A refused move still answers OK, with a JOB_IS_NOT_MOVABLE message. It
					// returns before save_, so nothing is written.
					if (!server.job_.move_Up_(user_i, is_admin, job_i)) {
						res.res_ = Response.OK;
						res.msg_ = Response.JOB_IS_NOT_MOVABLE;

						return;
					}

				} else if (Request_Common.MOVE_DOWN == cmd) {
					if (!server.job_.move_Down_(user_i, is_admin, job_i)) {
						res.res_ = Response.OK;
						res.msg_ = Response.JOB_IS_NOT_MOVABLE;

						return;
					}
				} else if (Request_Common.MOVE_DROP == cmd) {
					// For a drop, client_order_ from the request is the target position passed to
					// move_.
					if (!server.job_.move_(user_i, is_admin, job_i, req.job_.client_order_)) {
						res.res_ = Response.OK;
						res.msg_ = Response.JOB_IS_NOT_MOVABLE;

						return;
					}
				}

				// A command that matches none of the three moves skips all branches but is still
				// saved and answered OK.
				server.job_.save_();
			}

			res.res_ = Response.OK;
		}
	}
}
