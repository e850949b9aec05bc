// Stand-in for the Boo compiler: the compiler, its parameters, context, errors and pipeline.
using System;
using System.Collections.Generic;
using System.Reflection;
using Boo.Lang.Compiler.Ast;

namespace Boo.Lang.Compiler
{
	public class CompilerError : Exception
	{
		public CompilerError(LexicalInfo lexicalInfo, string message) : base(message)
		{
			LexicalInfo = lexicalInfo;
		}

		public LexicalInfo LexicalInfo { get; private set; }

		/// <summary>
		/// Unlike Boo's CompilerError, this one carries no error code, so the text is only the
		/// position and the message.
		/// </summary>
		public override string ToString() { return LexicalInfo + ": " + Message; }
	}
}

namespace Boo.Lang.Compiler
{
	public class CompilerParameters
	{
		public List<IO.StringInput> Input { get; } = new List<IO.StringInput>();
		/// <summary>
		/// Defines and GenerateInMemory are stored but nothing here reads them; in Boo the defines
		/// drive conditional compilation.
		/// </summary>
		public Dictionary<string, string> Defines { get; } = new Dictionary<string, string>();
		public List<Assembly> References { get; } = new List<Assembly>();
		public bool GenerateInMemory { get; set; }
		public Pipelines.Compile Pipeline { get; set; } = new Pipelines.Compile();
	}

	public class CompilerContext
	{
		internal CompilerContext(CompilerParameters parameters)
		{
			Parameters = parameters;
			NameResolutionService = new TypeSystem.NameResolutionService(parameters.References);
		}

		public CompilerParameters Parameters { get; private set; }
		public CompileUnit CompileUnit { get; } = new CompileUnit();
		/// <summary>
		/// There is no Warnings list beside Errors, as Boo's CompilerContext has, so this stub
		/// cannot report a warning.
		/// </summary>
		public List<CompilerError> Errors { get; } = new List<CompilerError>();
		public TypeSystem.NameResolutionService NameResolutionService { get; private set; }
	}

	public interface ICompilerStep
	{
		void Run(CompilerContext context);
	}

	public class BooCompiler
	{
		public CompilerParameters Parameters { get; } = new CompilerParameters();

		/// <summary>Runs the pipeline's steps in order; with BreakOnErrors, stops after the first step that leaves errors.</summary>
		public CompilerContext Run()
		{
			var context = new CompilerContext(Parameters);
			foreach (var step in Parameters.Pipeline)
			{
				step.Run(context);
				if (Parameters.Pipeline.BreakOnErrors && context.Errors.Count > 0) break;
			}
			return context;
		}
	}
}

namespace Boo.Lang.Compiler.IO
{
	public class StringInput
	{
		public StringInput(string name, string contents)
		{
			Name = name;
			Contents = contents;
		}

		public string Name { get; private set; }
		public string Contents { get; private set; }
	}
}

namespace Boo.Lang.Compiler.Pipelines
{
	/// <summary>Parse, bind, then the later steps; the steps added with Add run last.</summary>
	public class Compile : List<ICompilerStep>
	{
		public Compile()
		{
			AddRange(new ICompilerStep[] { new Steps.Parsing(), new Steps.Binding(), new Steps.ConstantFolding(), new Steps.ExpandPropertiesAndEvents(),
				new Steps.CheckNeverUsedMembers(), new Steps.ExpandVarArgsMethodInvocations(), new Steps.InjectCallableConversions(),
				new Steps.StricterErrorChecking(), new Steps.RemoveDeadCode(), new Steps.OptimizeIterationStatements(),
				new Steps.ProcessGenerators(), new Steps.NormalizeIterationStatements() });
		}

		public bool BreakOnErrors { get; set; } = true;

		public void Remove(Type stepType)
		{
			RemoveAll(step => step.GetType() == stepType);
		}
	}
}

namespace Boo.Lang.Compiler.Steps
{
	public class Parsing : ICompilerStep
	{
		public void Run(CompilerContext context)
		{
			foreach (var input in context.Parameters.Input)
				context.CompileUnit.Modules.Add(Parser.Parse(input.Name, input.Contents, context.Errors));
			Node.SetParents(context.CompileUnit);
		}
	}

	public class Binding : ICompilerStep
	{
		public void Run(CompilerContext context)
		{
			new TypeSystem.Binder(context).Run();
		}
	}

	/// <summary>A step that visits the bound tree.</summary>
	public abstract class AbstractTransformerCompilerStep : FastDepthFirstVisitor, ICompilerStep
	{
		protected TypeSystem.NameResolutionService NameResolutionService { get; private set; }

		public virtual void Run(CompilerContext context)
		{
			NameResolutionService = context.NameResolutionService;
			Visit(context.CompileUnit);
		}
	}

	// Steps of a full Boo pipeline that lower or optimise the tree; this stand-in has nothing for them to do.
	public class ConstantFolding : ICompilerStep { public void Run(CompilerContext context) {} }
	public class ExpandPropertiesAndEvents : ICompilerStep { public void Run(CompilerContext context) {} }
	public class CheckNeverUsedMembers : ICompilerStep { public void Run(CompilerContext context) {} }
	public class ExpandVarArgsMethodInvocations : ICompilerStep { public void Run(CompilerContext context) {} }
	public class InjectCallableConversions : ICompilerStep { public void Run(CompilerContext context) {} }
	public class StricterErrorChecking : ICompilerStep { public void Run(CompilerContext context) {} }
	public class RemoveDeadCode : ICompilerStep { public void Run(CompilerContext context) {} }
	public class OptimizeIterationStatements : ICompilerStep { public void Run(CompilerContext context) {} }
	public class ProcessGenerators : ICompilerStep { public void Run(CompilerContext context) {} }
	public class NormalizeIterationStatements : ICompilerStep { public void Run(CompilerContext context) {} }
}
