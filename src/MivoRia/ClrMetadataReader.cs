/*
 * Reads the CLR metadata of a PE file and returns its module version ID, a guess at whether it is
 * an NGen image, and a text dump of header information. The public entry points open or rewind a
 * stream and wrap it in a PEReader. They fill a ClrMetadata object only when the image has
 * metadata. The dump is built in one shared StringBuilder: first one line per metadata table with
 * its row count. Then, for assemblies only, come the metadata version, the sorted extern assembly
 * blocks, the assembly block with its sorted custom attributes, and the module name and MVID.
 */
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;

namespace MivoRia
{
    public static class ClrMetadataReader
    {
        /// <summary>
        /// Result holder filled by ExtractMetadata; on a false return all fields keep their
        /// defaults (null strings, false).
        /// </summary>
        public class ClrMetadata
        {
            /// <summary>
            /// Module version ID in upper case, in the 36-character hyphenated GUID form without
            /// braces.
            /// </summary>
            public string MVID;
            /// <summary>
            /// The whole text dump written by PrintTableStatistics and PrintAssemblyInfo.
            /// </summary>
            public string clrHeader;
            public bool isNGenImage;
        }

        /// <summary>
        /// Returns true and fills clrMetadata only when the PE image has a metadata section;
        /// otherwise returns false with an empty object. Nothing here catches exceptions thrown
        /// while reading the headers or metadata.
        /// </summary>
        public static bool ExtractMetadata(FileStream stream, out ClrMetadata clrMetadata)
        {
            clrMetadata = new ClrMetadata();
            // Rewinds so the image is read from the start of the file even if the caller already
            // moved the stream.
            stream.Position = 0;
            // Disposing the reader when this method ends therefore leaves the caller's stream
            // usable; the string overload's own using statement still owns and closes it.
            using var peReader = new PEReader(stream, PEStreamOptions.LeaveOpen); // Keep the stream open
            if (peReader.HasMetadata)
            {
                MetadataReader metadataReader = peReader.GetMetadataReader();

                // Print table statistics and .assembly info
                StringBuilder sb = new StringBuilder();
                ExtractMetadata(metadataReader, ref sb);

                clrMetadata.isNGenImage = IsNGenImage(peReader);

                // Get the MVID.
                ModuleDefinition moduleDef = metadataReader.GetModuleDefinition();
                Guid mvid = metadataReader.GetGuid(moduleDef.Mvid);
                // The header dump prints this same GUID wrapped in braces, while this field has
                // none.
                clrMetadata.MVID = mvid.ToString().ToUpper();
                clrMetadata.clrHeader = sb.ToString();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens the file read-only with FileShare.ReadWrite so it can be read while other handles
        /// hold it open for writing; every result has been copied into strings before the stream is
        /// disposed.
        /// </summary>
        public static bool ExtractMetadata(string assemblyPath, out ClrMetadata clrMetadata)
        {
            using var stream = new FileStream(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); // The stream will be closed when disposed
            return ExtractMetadata(stream, out clrMetadata);
        }

        /// <summary>
        /// The order sets the dump layout: table counts first, then assembly details.
        /// </summary>
        private static void ExtractMetadata(MetadataReader metadataReader, ref StringBuilder sb)
        {
            PrintTableStatistics(metadataReader, ref sb);
            PrintAssemblyInfo(metadataReader, ref sb);
        }

        /// <summary>
        /// Function to check if a PE file is an NGen image.
        /// </summary>
        public static bool IsNGenImage(PEReader peReader)
        {
            // Decides by three header checks in turn. No CLR header or an IL-only flag gives
            // false. A non-empty managed native header directory together with a PE checksum of
            // zero gives true. Anything else, such as a non-IL-only image with a non-zero
            // checksum, gives false.
            var coreHeader = peReader.PEHeaders.CorHeader;

            // Check if there is no CLR header, which means it's not a .NET assembly
            if (coreHeader == null)
            {
                return false;
            }

            // An IL-only image is not an NGen image
            if ((coreHeader.Flags & CorFlags.ILOnly) != 0)
            {
                return false;
            }

            // Check if there is a Managed Native Header and the PE header's CheckSum is zero
            if (coreHeader.ManagedNativeHeaderDirectory.Size > 0 &&
                peReader.PEHeaders.PEHeader != null &&
                peReader.PEHeaders.PEHeader.CheckSum == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes one line per table index from 0 through 44 in that fixed order; e.g. index 2 with
        /// 15 rows gives " 2(0x2): " then TypeDef padded to 26 characters, then " cRecs:
        /// 15(0xf)".
        /// </summary>
        private static void PrintTableStatistics(MetadataReader reader, ref StringBuilder sb)
        {
            // Create a list mapping table indices to table names and their expected order
            var tableInfo = new List<(int Index, string TableName)>
            {
                (0, "Module"), (1, "TypeRef"), (2, "TypeDef"), (3, "FieldPtr"), (4, "Field"),
                (5, "MethodPtr"), (6, "Method"), (7, "ParamPtr"), (8, "Param"), (9, "InterfaceImpl"),
                (10, "MemberRef"), (11, "Constant"), (12, "CustomAttribute"), (13, "FieldMarshal"), (14, "DeclSecurity"),
                (15, "ClassLayout"), (16, "FieldLayout"), (17, "StandAloneSig"), (18, "EventMap"), (19, "EventPtr"),
                (20, "Event"), (21, "PropertyMap"), (22, "PropertyPtr"), (23, "Property"), (24, "MethodSemantics"),
                (25, "MethodImpl"), (26, "ModuleRef"), (27, "TypeSpec"), (28, "ImplMap"), (29, "FieldRVA"),
                (30, "ENCLog"), (31, "ENCMap"), (32, "Assembly"), (33, "AssemblyProcessor"), (34, "AssemblyOS"),
                (35, "AssemblyRef"), (36, "AssemblyRefProcessor"), (37, "AssemblyRefOS"), (38, "File"), (39, "ExportedType"),
                (40, "ManifestResource"), (41, "NestedClass"), (42, "GenericParam"), (43, "MethodSpec"), (44, "GenericParamConstraint")
            };

            // Iterate over each table and print its index, name, and row count
            foreach (var (Index, TableName) in tableInfo)
            {
                // The cast relies on each list index equalling the TableIndex value, so the label
                // "Method" is shown for TableIndex.MethodDef, which is also 6.
                int rowCount = GetTableRowCount(reader, (TableIndex)Index);
                sb.AppendLine($"{Index,2}(0x{Index:x}): {TableName,-26} cRecs: {rowCount,4}(0x{rowCount:x})");
            }
        }

        /// <summary>
        /// Maps each listed table to the reader's row count. The Ptr, ENCLog and ENCMap tables have
        /// no case and report 0, as does any table whose count throws. A 0 in the dump can
        /// therefore mean an empty table or an unreported one.
        /// </summary>
        private static int GetTableRowCount(MetadataReader reader, TableIndex tableIndex)
        {
            try
            {
                return tableIndex switch
                {
                    TableIndex.Module => reader.GetTableRowCount(TableIndex.Module),
                    TableIndex.TypeRef => reader.GetTableRowCount(TableIndex.TypeRef),
                    TableIndex.TypeDef => reader.GetTableRowCount(TableIndex.TypeDef),
                    TableIndex.Field => reader.GetTableRowCount(TableIndex.Field),
                    TableIndex.MethodDef => reader.GetTableRowCount(TableIndex.MethodDef),
                    TableIndex.Param => reader.GetTableRowCount(TableIndex.Param),
                    TableIndex.InterfaceImpl => reader.GetTableRowCount(TableIndex.InterfaceImpl),
                    TableIndex.MemberRef => reader.GetTableRowCount(TableIndex.MemberRef),
                    TableIndex.Constant => reader.GetTableRowCount(TableIndex.Constant),
                    TableIndex.CustomAttribute => reader.GetTableRowCount(TableIndex.CustomAttribute),
                    TableIndex.FieldMarshal => reader.GetTableRowCount(TableIndex.FieldMarshal),
                    TableIndex.DeclSecurity => reader.GetTableRowCount(TableIndex.DeclSecurity),
                    TableIndex.ClassLayout => reader.GetTableRowCount(TableIndex.ClassLayout),
                    TableIndex.FieldLayout => reader.GetTableRowCount(TableIndex.FieldLayout),
                    TableIndex.StandAloneSig => reader.GetTableRowCount(TableIndex.StandAloneSig),
                    TableIndex.EventMap => reader.GetTableRowCount(TableIndex.EventMap),
                    TableIndex.Event => reader.GetTableRowCount(TableIndex.Event),
                    TableIndex.PropertyMap => reader.GetTableRowCount(TableIndex.PropertyMap),
                    TableIndex.Property => reader.GetTableRowCount(TableIndex.Property),
                    TableIndex.MethodSemantics => reader.GetTableRowCount(TableIndex.MethodSemantics),
                    TableIndex.MethodImpl => reader.GetTableRowCount(TableIndex.MethodImpl),
                    TableIndex.ModuleRef => reader.GetTableRowCount(TableIndex.ModuleRef),
                    TableIndex.TypeSpec => reader.GetTableRowCount(TableIndex.TypeSpec),
                    TableIndex.ImplMap => reader.GetTableRowCount(TableIndex.ImplMap),
                    TableIndex.FieldRva => reader.GetTableRowCount(TableIndex.FieldRva),
                    TableIndex.Assembly => reader.GetTableRowCount(TableIndex.Assembly),
                    TableIndex.AssemblyProcessor => reader.GetTableRowCount(TableIndex.AssemblyProcessor),
                    TableIndex.AssemblyOS => reader.GetTableRowCount(TableIndex.AssemblyOS),
                    TableIndex.AssemblyRef => reader.GetTableRowCount(TableIndex.AssemblyRef),
                    TableIndex.AssemblyRefProcessor => reader.GetTableRowCount(TableIndex.AssemblyRefProcessor),
                    TableIndex.AssemblyRefOS => reader.GetTableRowCount(TableIndex.AssemblyRefOS),
                    TableIndex.File => reader.GetTableRowCount(TableIndex.File),
                    TableIndex.ExportedType => reader.GetTableRowCount(TableIndex.ExportedType),
                    TableIndex.ManifestResource => reader.GetTableRowCount(TableIndex.ManifestResource),
                    TableIndex.NestedClass => reader.GetTableRowCount(TableIndex.NestedClass),
                    TableIndex.GenericParam => reader.GetTableRowCount(TableIndex.GenericParam),
                    TableIndex.MethodSpec => reader.GetTableRowCount(TableIndex.MethodSpec),
                    TableIndex.GenericParamConstraint => reader.GetTableRowCount(TableIndex.GenericParamConstraint),
                    _ => 0
                };
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns at once for a module without an Assembly row, so the dump then holds only the
        /// table lines.
        /// </summary>
        private static void PrintAssemblyInfo(MetadataReader reader, ref StringBuilder sb)
        {
            if (!reader.IsAssembly)
            {
                return;
            }

            AssemblyDefinition assemblyDef = reader.GetAssemblyDefinition();

            sb.AppendLine($"Metadata version: {reader.MetadataVersion}");

            // Print out all extern assemblies first
            var externAssemblies = reader.AssemblyReferences;
            // Keyed by reference name so the extern blocks come out in name order; a later
            // reference with the same name overwrites the earlier one, so only the last is
            // printed.
            SortedDictionary<string, string> extAssemblies = new SortedDictionary<string, string>();

            foreach (var assemblyRefHandle in externAssemblies)
            {
                StringBuilder sb1 = new StringBuilder();

                var assemblyRef = reader.GetAssemblyReference(assemblyRefHandle);
                string name = reader.GetString(assemblyRef.Name);
                Version version = assemblyRef.Version;

                sb1.AppendLine($".assembly extern {name}");
                sb1.AppendLine("{");

                // A nil blob means there is no key or token, and the .publickeytoken line is left
                // out entirely.
                if (!assemblyRef.PublicKeyOrToken.IsNil)
                {
                    byte[] publicKeyOrToken = reader.GetBlobBytes(assemblyRef.PublicKeyOrToken);
                    sb1.Append(" .publickeytoken = (");
                    // Bytes are upper-case hex separated by single spaces, e.g. bytes 1, 2, 10
                    // give " .publickeytoken = (01 02 0A )".
                    for (int i = 0; i < publicKeyOrToken.Length; i++)
                    {
                        if (i > 0) sb1.Append(" ");
                        sb1.Append($"{publicKeyOrToken[i]:X2}");
                    }
                    sb1.AppendLine(" )");
                }

                sb1.AppendLine($" .ver {version.Major}:{version.Minor}:{version.Build}:{version.Revision}");
                sb1.AppendLine("}");

                extAssemblies[name] = sb1.ToString();
            }

            foreach (var extAssembly in extAssemblies)
            {
                sb.Append(extAssembly.Value);
            }

            // Print the assembly definition
            string assemblyName = reader.GetString(assemblyDef.Name);
            Version assemblyVersion = assemblyDef.Version;

            sb.AppendLine($".assembly {assemblyName}");
            sb.AppendLine("{");
            // Custom attributes go inside the assembly block, before the public key, hash and
            // version lines.
            PrintCustomAttributes(reader, assemblyDef.GetCustomAttributes(), ref sb);

            if (!assemblyDef.PublicKey.IsNil)
            {
                byte[] publicKey = reader.GetBlobBytes(assemblyDef.PublicKey);
                sb.AppendLine(" .publickey = (");
                // Bytes start on the line after ".publickey = (", sixteen per line and each
                // followed by a space; a 32-byte key gives 16 bytes, a line break, then 16 more
                // before the closing parenthesis.
                for (int i = 0; i < publicKey.Length; i++)
                {
                    if (i % 16 == 0 && i > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.Append($"{publicKey[i]:X2} ");
                }
                sb.AppendLine(")");
            }

            // The hash algorithm id prints as eight hex digits, e.g. 0x8004 as 0x00008004.
            sb.AppendLine($" .hash algorithm 0x{(int)assemblyDef.HashAlgorithm:X8}");
            sb.AppendLine($" .ver {assemblyVersion.Major}:{assemblyVersion.Minor}:{assemblyVersion.Build}:{assemblyVersion.Revision}");
            sb.AppendLine("}");

            ModuleDefinition moduleDef = reader.GetModuleDefinition();
            string moduleName = reader.GetString(moduleDef.Name);
            Guid mvid = reader.GetGuid(moduleDef.Mvid);

            sb.AppendLine($".module {moduleName}");
            // The doubled braces are literal, so the GUID appears inside braces, unlike the MVID
            // field.
            sb.AppendLine($"MVID: {{{mvid.ToString().ToUpper()}}}");
        }

        /// <summary>
        /// Formats each attribute as a .custom line with its value blob in upper-case hex, then
        /// appends them in the order of constructor text plus hex bytes.
        /// </summary>
        private static void PrintCustomAttributes(MetadataReader reader, CustomAttributeHandleCollection attributes, ref StringBuilder sb)
        {
            SortedDictionary<string, string> customAttributes = new SortedDictionary<string, string>();

            foreach (var attributeHandle in attributes)
            {
                try
                {
                    StringBuilder sb1 = new StringBuilder();
                    var attribute = reader.GetCustomAttribute(attributeHandle);
                    string constructorInfo = GetConstructorInfo(reader, attribute.Constructor);
                    var attributeValue = reader.GetBlobBytes(attribute.Value);

                    sb1.AppendLine(" .custom instance void " + constructorInfo + " = ( ");
                    StringBuilder sb2 = new StringBuilder();
                    for (int i = 0; i < attributeValue.Length; i++)
                    {
                        sb2.Append($"{attributeValue[i]:X2} ");
                    }
                    sb1.Append(sb2.ToString());
                    sb1.AppendLine(")");

                    // Add throws when the same constructor text and bytes were already seen; the
                    // catch below turns that into a skip. Exact duplicates therefore appear once,
                    // and any attribute that fails to read is dropped.
                    customAttributes.Add(constructorInfo + sb2, sb1.ToString());
                }
                catch
                {
                    // skip this custom attribute
                }
            }

            foreach (var attr in customAttributes)
            {
                sb.Append(attr.Value);
            }
        }

        /// <summary>
        /// A member reference on a TypeReference gives "[scope]Namespace.Type::.ctor(string)"; e.g.
        /// a type TargetFrameworkAttribute in System.Runtime.Versioning referenced from assembly
        /// System.Runtime gives
        /// "[System.Runtime]System.Runtime.Versioning.TargetFrameworkAttribute::.ctor(string)".
        /// </summary>
        private static string GetConstructorInfo(MetadataReader reader, EntityHandle constructorHandle)
        {
            try
            {
                if (constructorHandle.Kind == HandleKind.MemberReference)
                {
                    var memberRef = reader.GetMemberReference((MemberReferenceHandle)constructorHandle);
                    if (memberRef.Parent.Kind == HandleKind.TypeReference)
                    {
                        var typeRef = reader.GetTypeReference((TypeReferenceHandle)memberRef.Parent);
                        string typeName = reader.GetString(typeRef.Name);
                        string typeNamespace = reader.GetString(typeRef.Namespace);
                        string methodName = reader.GetString(memberRef.Name);
                        // Kept when the resolution scope is not an assembly reference, such as a
                        // module or an enclosing type reference.
                        string scopeAssembly = "mscorlib";

                        if (typeRef.ResolutionScope.Kind == HandleKind.AssemblyReference)
                        {
                            AssemblyReference assemblyRef = reader.GetAssemblyReference((AssemblyReferenceHandle)typeRef.ResolutionScope);
                            scopeAssembly = reader.GetString(assemblyRef.Name);
                        }
                        // Assumes a single string argument constructor
                        return $"[{scopeAssembly}]{typeNamespace}.{typeName}::{methodName}(string)";
                    }
                }
                else if (constructorHandle.Kind == HandleKind.MethodDefinition)
                {
                    // A constructor defined in this module gets no scope prefix, and its
                    // parameters are shown as (...).
                    var methodDef = reader.GetMethodDefinition((MethodDefinitionHandle)constructorHandle);
                    var typeDef = reader.GetTypeDefinition(methodDef.GetDeclaringType());
                    string typeName = reader.GetString(typeDef.Name);
                    string typeNamespace = reader.GetString(typeDef.Namespace);
                    string methodName = reader.GetString(methodDef.Name);

                    return $"{typeNamespace}.{typeName}::{methodName}(...)";
                }
            }
            catch
            {
                // Ignore exceptions to avoid stopping the execution
            }

            // Also the result for any other handle kind or a member reference whose parent is not
            // a TypeReference, e.g. a TypeSpec.
            return "Unknown::.ctor()";
        }
    }
}
