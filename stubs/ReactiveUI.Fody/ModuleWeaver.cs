// Stand-in for ReactiveUI.Fody, which the registry does not serve: a small Fody weaver that turns
// [Reactive] auto-properties of ReactiveObjects into raise-and-set properties. Written from scratch.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ReactiveUI.Fody;

public sealed class ModuleWeaver : BaseModuleWeaver
{
    const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    // FindTypeDefinition searches these assemblies.
    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    // The attribute assembly is only needed at compile time, but keeping the reference is harmless.
    public override bool ShouldCleanReference => false;

    public override void Execute()
    {
        // A module that does not reference ReactiveUI has no ReactiveObjects to weave.
        if (ModuleDefinition.AssemblyReferences.All(r => r.Name != "ReactiveUI"))
            return;

        // IReactiveObjectExtensions.RaiseAndSetIfChanged<TObj, TRet>(this TObj, ref TRet, TRet, string)
        var raiseAndSet = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods.Single(m =>
            m.Name == "RaiseAndSetIfChanged" && m.GenericParameters.Count == 2 && m.Parameters.Count == 4
            && m.Parameters[1].ParameterType.IsByReference);
        var raiseAndSetRef = ModuleDefinition.ImportReference(raiseAndSet);

        foreach (var type in ModuleDefinition.GetTypes())
        {
            foreach (var property in type.Properties)
            {
                var attribute = property.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == ReactiveAttributeName);
                if (attribute == null)
                    continue;
                if (!IsReactiveObject(type))
                {
                    WriteDebug($"[Reactive] {type.FullName}.{property.Name}: not a ReactiveObject, left as is.");
                    continue;
                }
                Weave(type, property, raiseAndSetRef);
                property.CustomAttributes.Remove(attribute);
            }
        }
    }

    void Weave(TypeDefinition type, PropertyDefinition property, MethodReference raiseAndSet)
    {
        var setter = property.SetMethod;
        if (setter == null)
            throw new WeavingException($"[Reactive] {type.FullName}.{property.Name} has no setter.");
        var field = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
        if (field == null)
            throw new WeavingException($"[Reactive] {type.FullName}.{property.Name} is not an auto-property.");

        // For a generic declaring type, `this` and the field must be seen through Type<T...>.
        TypeReference selfType = type;
        FieldReference fieldRef = field;
        if (type.HasGenericParameters)
        {
            var instance = new GenericInstanceType(type);
            foreach (var parameter in type.GenericParameters)
                instance.GenericArguments.Add(parameter);
            selfType = instance;
            fieldRef = new FieldReference(field.Name, field.FieldType, instance);
        }

        var call = new GenericInstanceMethod(raiseAndSet);
        call.GenericArguments.Add(selfType);
        call.GenericArguments.Add(property.PropertyType);

        // this.RaiseAndSetIfChanged(ref <Prop>k__BackingField, value, "Prop");
        var body = setter.Body;
        body.Instructions.Clear();
        body.Variables.Clear();
        body.ExceptionHandlers.Clear();
        setter.DebugInformation.SequencePoints.Clear();
        var il = body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldflda, fieldRef);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldstr, property.Name);
        il.Emit(OpCodes.Call, call);
        il.Emit(OpCodes.Pop); // the method returns the new value
        il.Emit(OpCodes.Ret);
    }

    // True when the type derives from ReactiveUI.ReactiveObject or implements ReactiveUI.IReactiveObject.
    static bool IsReactiveObject(TypeDefinition type)
    {
        for (var current = type; current != null; current = current.BaseType?.Resolve())
        {
            if (current.FullName == "ReactiveUI.ReactiveObject")
                return true;
            if (current.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
                return true;
        }
        return false;
    }
}
