/*
 * Compiles the input scripts with a trimmed Boo pipeline that keeps going past errors, then runs
 * AST-rewriting visitors over the resulting compile unit and applies the text replacements they
 * collected back onto the inputs. RunUpdater drives the whole flow. CompileScripts builds the
 * context and compiler, repairs parsed source locations and logs compiler errors. CreatePipeline
 * then chooses visitors from whichever configuration lists are non-empty, and each visitor runs in
 * turn, with their RequiresMorePasses flags OR-ed together. The static UpdatingUnityScript flag is
 * shared state, set on each run from the runtime type name. Subclasses adjust behaviour through
 * the virtual members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Boo.Lang.Compiler;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.IO;
using Boo.Lang.Compiler.Pipelines;
using Boo.Lang.Compiler.Steps;
using Boo.Lang.Compiler.TypeSystem;
using Boo.Lang.Compiler.TypeSystem.Internal;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;

namespace BooUpdater {
	public class BooUpdater : APIUpdaterBase {
		protected readonly IConfigurationProvider _configurationProvider;
		protected BooCompiler _compiler;
		/// <summary>
		/// Static, so it is shared by every updater instance; RunUpdater sets it on each run and
		/// StepCannotRunWithMembersNotFoundErrors reads it.
		/// </summary>
		internal static bool UpdatingUnityScript = false;
		
		public BooUpdater (IConfigurationProvider configurationProvider)
		{
			_configurationProvider = configurationProvider;
		}
		
		protected virtual bool FixExpressionStatements {
			get { return false; }
		}
		
		/// <summary>
		/// The same tab width goes to the update context and to the source location fixer, so both
		/// measure columns alike.
		/// </summary>
		protected virtual int TabSize {
			get { return 4; }
		}
		
		protected override IEnumerable<SourceFile> RunUpdater (SourceFile[] inputs, IEnumerable<string> defines, IEnumerable<string> references)
		{
			var context = CompileScripts (inputs, defines, references);
			// True for any runtime type whose name lacks "BooUpdater", such as a subclass with a
			// different name; it is set only after compilation has finished.
			UpdatingUnityScript = !GetType().Name.Contains("BooUpdater");
			
			var pipeline = CreatePipeline (context);
			
			// Steps run in UpdatingPipeline order on the same compile unit; a skipped step is
			// passed over with continue, so later steps still run.
			foreach (var step in pipeline) {
				if (StepCannotRunWithMembersNotFoundErrors (step))
					continue;
				step.Visit (context.CompileUnit);
				RequiresMorePasses |= step.RequiresMorePasses;
			}
			
			// Edits are applied to the original source text, not regenerated from the AST.
			return context.Collector.ApplyOn (inputs);
		}
		
		internal BooCompiler CreatAndInitializeCompiler (BooUpdateContext context, IEnumerable<SourceFile> inputs, IEnumerable<string> defines, IEnumerable<string> references)
		{
			// The compiler must exist first, because both setup methods write into
			// _compiler.Parameters.
			_compiler = CreateCompiler ();
			SetupCompilerParameters (context, defines, references);
			SetupCompilerPipeline ();
			foreach (var input in inputs)
				this._compiler.Parameters.Input.Add (new StringInput (input.FileName, input.Contents));
			return _compiler;
		}
		
		private BooUpdateContext CompileScripts (IEnumerable<SourceFile> inputs, IEnumerable<string> defines, IEnumerable<string> references)
		{
			var context = new BooUpdateContext (_configurationProvider, TabSize) {
				Listener = new ConsoleUpdateListener (LogLevel.Detail, "Script Updater")
			};
			CreatAndInitializeCompiler (context, inputs, defines, references);
			// BreakOnErrors is false, so a compile unit is produced even when errors occur.
			var result = _compiler.Run ();
			// Locations are fixed before errors are reported and before any visitor reads
			// LexicalInfo.
			FixParsedSourceLocations (inputs, context.Listener, result);
			ReportCompilerErrors (result, context);
			context.CompileUnit = result.CompileUnit;
			return context;
		}
		
		private bool StepCannotRunWithMembersNotFoundErrors (ReplacingAstVisitor step)
		{
			// For example, if DepricatedComponentPropertyGetterReplacer set RequiresMorePasses
			// earlier in the loop, the MethodRetargeter is skipped in UnityScript mode.
			return UpdatingUnityScript && step is MethodRetargeter && RequiresMorePasses; // don't run any more steps until next API updater run, because we don't know if the retargeting succeeded since members referenced might not have been found
		}
		
		private static void ReportCompilerErrors (CompilerContext result, BooUpdateContext context)
		{
			var errors = result.Errors;
			// Errors whose message contains "(UnityUpgradable)" are left out of the report; the
			// query is deferred and is evaluated again by Any, First and foreach.
			var reportableErrors = errors.Where (err => !err.Message.Contains ("(UnityUpgradable)"));
			if (!reportableErrors.Any ())
				return;
			
			// The header names only the first error's file, even when errors span several files.
			context.Listener.Log (
			    LogLevel.Info,
			    "Script '{0}' has compiler errors. This may cause some updates to not be applied as expected.", 
			    reportableErrors.First ().LexicalInfo.FullPath
				);
			foreach (var error in reportableErrors)
				context.Listener.Log (LogLevel.Info, error.ToString().NormalizeForStringFormat());
		}
		
		protected virtual ReplacingAstVisitor[] PostProcessPipeline (ReplacingAstVisitor[] pipeline, BooUpdateContext context)
		{
			return pipeline;
		}
		
		protected virtual void SetupCompilerPipeline ()
		{
			// The removed steps are constant folding and the property, iteration, generator,
			// dead-code and var-args rewrites, plus extra checks; without them those constructs
			// stay in the tree as parsed.
			var pipeline = new Compile { BreakOnErrors = false };
			pipeline.Remove (typeof (ConstantFolding));
			pipeline.Remove (typeof (ExpandPropertiesAndEvents));
			pipeline.Remove (typeof (CheckNeverUsedMembers));
			pipeline.Remove (typeof (ExpandVarArgsMethodInvocations));
			pipeline.Remove (typeof (InjectCallableConversions));
			pipeline.Remove (typeof (StricterErrorChecking));
			pipeline.Remove (typeof (RemoveDeadCode));
			pipeline.Remove (typeof (OptimizeIterationStatements));
			pipeline.Remove (typeof (ProcessGenerators));
			pipeline.Remove (typeof (NormalizeIterationStatements));
			// Appended last, so it runs after name resolution has taken place.
			pipeline.Add (new AddGetComponentArgumentResolverStep ());
			_compiler.Parameters.Pipeline = pipeline;
		}

		protected virtual void SetupCompilerParameters (BooUpdateContext context, IEnumerable<string> defines, IEnumerable<string> references)
		{
			_compiler.Parameters.GenerateInMemory = true;
			foreach (var define in defines)
				_compiler.Parameters.Defines.Add (define, "1");
			// Loaded assemblies go both to the compiler and to the context's resolver, so visitors
			// resolve against the same set.
			var resolvedReferences = context.Resolver.Assemblies;
			foreach (var reference in LoadAssembliesToReference(references)) {
				_compiler.Parameters.References.Add (reference);
				resolvedReferences.Add(reference);
			}	
		}
		
		protected Assembly[] LoadAssembliesToReference (IEnumerable<string> references)
		{
			var assemblies = references.CollectAssemblyReferencesAndDependencies();
			// Assembly.LoadFrom throws if a path cannot be loaded, which aborts setup.
			return assemblies.Select (Assembly.LoadFrom).ToArray ();
		}
		
		protected virtual BooCompiler CreateCompiler ()
		{
			return new BooCompiler ();
		}
		
		/// <summary>
		/// Yield order is execution order, and a visitor is created only when its configuration
		/// list has entries.
		/// </summary>
		protected virtual IEnumerable<ReplacingAstVisitor> UpdatingPipeline (BooUpdateContext context)
		{	
			if (_configurationProvider.PropertiesToReplace.Any ())
				yield return new DepricatedComponentPropertyGetterReplacer (context);
			if (_configurationProvider.MemberReferencesToReplace.Any ())
				yield return new MemberReferenceReplacer (context);
			if (_configurationProvider.MethodRetargets.Any ())
				yield return new MethodRetargeter (context);
			if (_configurationProvider.TypesToReplace.Any ())
				yield return new TypeReferenceReplacer (context);
			if (_configurationProvider.StringBasedMethodsToReplace.Any ())
				yield return new StringBasedAddComponentReplacer (context);
			if (_configurationProvider.PropertiesToFixCasing.Any ())
				yield return new PropertyUpperCaser (context, false);
			if (_configurationProvider.MemberReferencesToRemove.Any ())
				yield return new MemberReferenceRemover (context);
			if (_configurationProvider.MethodSignatureChanges.Any ())
				yield return new MethodSignatureChanger (context);
		}
		
		private void FixParsedSourceLocations (IEnumerable<SourceFile> inputs, IAPIUpdaterListener listener, CompilerContext result)
		{
			// ToDictionary throws if two inputs share a file name.
			var sources = inputs.ToDictionary(input => input.FileName);
			result.CompileUnit.Accept (NewParsedSourceLocationFixer (listener, sources));
		}
		
		protected virtual FixParsedSourceLocations NewParsedSourceLocationFixer (IAPIUpdaterListener listener, Dictionary<string, SourceFile> sources)
		{
			return new FixParsedSourceLocations (TabSize, sources, listener);
		}
		
		private IEnumerable<ReplacingAstVisitor> CreatePipeline (BooUpdateContext context)
		{
			var actualPipeline = UpdatingPipeline(context).ToArray ();
			return PostProcessPipeline (actualPipeline, context);
		}
	}
	
	public class AddGetComponentArgumentResolverStep : AbstractTransformerCompilerStep
	{
		/// <summary>
		/// Handles any single-argument call whose argument is a string literal or a literal string
		/// field. The name is resolved as written, then with a "UnityEngine." prefix; for example,
		/// "Rigidbody" becomes UnityEngine.Rigidbody when the plain lookup fails.
		/// </summary>
		public override void  OnMethodInvocationExpression(MethodInvocationExpression node)
		{
			// The base call runs first, so nested invocations are handled before this one.
			base.OnMethodInvocationExpression(node);
			if (node.Arguments.Count != 1)
				return;
			var arg = node.Arguments.Single ();
			var stringReference = arg as StringLiteralExpression;
			string argValue;
			if (stringReference == null) {
				var constantReference = arg.Entity as InternalField;
				// The type-name comparison is case-insensitive.
				if (constantReference == null || !constantReference.IsLiteral || constantReference.Type.FullName.ToLowerInvariant() != "string")
					return;
				argValue = ((StringLiteralExpression)constantReference.StaticValue).Value;
			} else {
				argValue = stringReference.Value;
			}
			var resolvedType = NameResolutionService.ResolveQualifiedName (argValue) ?? NameResolutionService.ResolveQualifiedName ("UnityEngine." + argValue);
			if (resolvedType != null)
				node.Annotate (ResolvedTypeNameLiteralAnnotation.Key, new ResolvedTypeNameLiteralAnnotation (resolvedType));
		}
	}
}
