/*
 * Walks an expression that failed to resolve and logs an error for each unresolved reference, call
 * target or member reference it meets, unless that member is an obsolete error carrying the
 * upgradable marker. A resolved node stops the walk, so only unresolved branches are searched, and
 * children are visited before their parent is logged.
 */
using System;
using Boo.Lang.Compiler.Ast;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Log;
using System.Reflection;
using Boo.Lang.Compiler.TypeSystem.Reflection;
using Boo.Lang.Compiler.TypeSystem;

namespace BooUpdater
{
	class ResolutionFailureLogger : FastDepthFirstVisitor
	{
		private readonly BooUpdateContext context;

		public ResolutionFailureLogger(BooUpdateContext context)
		{
			this.context = context;
		}
		
		public override void OnReferenceExpression (ReferenceExpression node)
		{
			if (node.Entity != null)
				return;
			base.OnReferenceExpression (node);
			LogIfNotObsolete(node);
		}
		
		public override void OnMethodInvocationExpression (MethodInvocationExpression node)
		{
			// A resolved call target stops the walk here, so the call's arguments are not
			// searched.
			if (node.Target.Entity != null)
				return;
			base.OnMethodInvocationExpression (node);
			LogIfNotObsolete(node.Target);
		}
		
		public override void OnMemberReferenceExpression (MemberReferenceExpression node)
		{
			if (node.Entity != null)
			    return;
			base.OnMemberReferenceExpression (node);
			LogIfNotObsolete (node.Target);
		}
		
		void LogIfNotObsolete(Expression exp)
		{
			if (IsMarkedAsObsolete (exp))
				return;
			context.Listener.Log(LogLevel.LOGERROR, "Failed to resolve '{0}' expression. This may cause expected updates to not be applied.", exp);
		}

		bool IsMarkedAsObsolete (Expression exp)
		{
			// For an unresolved reference the entity is null, so both lookups give null and the
			// error is logged.
			var mi = MemberInfoForExternalType(exp.Entity) ?? MemberInfoForExternalEntity (exp.Entity);
			if (mi == null)
				return false;
			var atts = mi.GetCustomAttributes(typeof (ObsoleteAttribute), false);
			var att = (ObsoleteAttribute)atts.SingleOrDefault();
			// Only obsolete members whose attribute is an error with the upgradable marker in its
			// message are left unreported.
			return att != null && att.IsError && att.Message.Contains("(UnityUpgradable)");
		}

		MemberInfo MemberInfoForExternalEntity (IEntity entity)
		{
			var emi = entity as IExternalEntity;
			return emi == null ? null : emi.MemberInfo;
		}

		static MemberInfo MemberInfoForExternalType (IEntity entity)
		{
			var et = entity as ExternalType;
			return et == null ? null : et.ActualType;
		}
	}
}
