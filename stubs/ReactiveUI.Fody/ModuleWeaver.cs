// Stand-in for ReactiveUI.Fody's weaver (not served here): a small Fody weaver that makes the setter of each
// [Reactive] auto-property raise the change notification through ReactiveUI's RaiseAndSetIfChanged.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    private const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    public override bool ShouldCleanReference => false;

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    /// <summary>
    /// Only [Reactive] auto-properties are woven in this stub, whereas ReactiveUI.Fody also weaves
    /// [ObservableAsProperty] properties so that they read from their ObservableAsPropertyHelper.
    /// </summary>
    public override void Execute()
    {
        var raiseAndSetIfChanged = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods
            .Single(method => method.Name == "RaiseAndSetIfChanged" && method.Parameters.Count == 4));

        foreach (var type in ModuleDefinition.GetTypes())
        {
            foreach (var property in type.Properties.Where(item => item.CustomAttributes.Any(attribute => attribute.AttributeType.FullName == ReactiveAttributeName)))
            {
                var backingField = type.Fields.SingleOrDefault(field => field.Name == $"<{property.Name}>k__BackingField");
                if (backingField == null || property.SetMethod == null)
                {
                    WriteError($"[Reactive] {type.FullName}.{property.Name} must be an auto-property with a setter.");
                    continue;
                }

                var call = new GenericInstanceMethod(raiseAndSetIfChanged);
                call.GenericArguments.Add(type);
                call.GenericArguments.Add(property.PropertyType);

                var body = property.SetMethod.Body;
                body.Instructions.Clear();
                var il = body.GetILProcessor();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, backingField);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldstr, property.Name);
                il.Emit(OpCodes.Call, call);
                il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
                WriteDebug($"[Reactive] {type.FullName}.{property.Name} woven.");
            }
        }
    }
}
