/*
 * Reads every data column of a Parquet stream into a map from column name to an array of boxed
 * values, concatenating row groups in order. TryReadColumns blocks on the async reader and turns
 * IO, invalid-data and not-supported exceptions into errors. The async path checks the schema,
 * reads each row group column by column, then requires all columns to have the same row count.
 * Because the reader's typed ReadAsync is generic, most column types are read by closing one of
 * two cached generic methods over the column's CLR type and calling it by reflection.
 */
using System;using System.Linq;
namespace PelraNor.Parquet;static class GraphParquetTable{
const string ErrorCode="MGR_PARQUET";
/// <summary>
/// Both lookups run at type initialization; if no matching overload exists, First throws there.
/// </summary>
static readonly System.Reflection.MethodInfo NonNullableReadAsyncMethod=GetReadAsyncMethod(nullable:false);
static readonly System.Reflection.MethodInfo NullableReadAsyncMethod=GetReadAsyncMethod(nullable:true);
/// <summary>
/// GetAwaiter().GetResult() rethrows the original exception rather than an AggregateException, so
/// the filter sees the real type; other exception types propagate.
/// </summary>
internal static Robotico.Result.Result<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>TryReadColumns(System.IO.Stream stream){System.ArgumentNullException.ThrowIfNull(stream);try{return TryReadColumnsAsync(stream).GetAwaiter().GetResult();}catch(System.Exception e)when(e is System.IO.IOException||e is System.IO.InvalidDataException||e is System.NotSupportedException){return Robotico.Result.Result.Error<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>(new Robotico.Result.Errors.SimpleError($"Failed to read Parquet stream: {e.Message}",ErrorCode));}}
static async System.Threading.Tasks.Task<Robotico.Result.Result<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>>TryReadColumnsAsync(System.IO.Stream stream)
{
// Column names are compared ordinally and a repeated name is rejected. The checks run in order: no
// data fields, duplicate names, then no row groups.
await using var reader=await global::Parquet.ParquetReader.CreateAsync(stream).ConfigureAwait(false);var dataFields=reader.Schema.GetDataFields();if(dataFields.Length==0)return Robotico.Result.Result.Error<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>(new Robotico.Result.Errors.SimpleError("Parquet schema has no data columns.",ErrorCode));var columns=new System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<object>>(System.StringComparer.Ordinal);foreach(var field in dataFields)if(!columns.TryAdd(field.Name,[]))return Robotico.Result.Result.Error<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>(new Robotico.Result.Errors.SimpleError($"Duplicate Parquet column '{field.Name}'.",ErrorCode));if(reader.RowGroupCount==0)return Robotico.Result.Result.Error<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>(new Robotico.Result.Errors.SimpleError("Parquet file contains no row groups.",ErrorCode));
 // Each row group is opened and disposed in turn, so all rows of group 0 precede those of group 1
 // in every column list.
 for(int groupIndex=0;groupIndex<reader.RowGroupCount;groupIndex++){using var group=reader.OpenRowGroupReader(groupIndex);foreach(var field in dataFields)await ReadColumnIntoAsync(group,field,columns[field.Name]).ConfigureAwait(false);}
 // The first column's count is the reference, and mismatches are checked before the zero-row case.
 // For example, with a=5 rows and b=4, b is reported with expected 5. ToArray on List<object>
 // yields object[], so every stored array holds boxed values.
 var rowCount=columns[dataFields[0].Name].Count;foreach(var column in columns)if(column.Value.Count!=rowCount)return Robotico.Result.Result.Error<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>(new Robotico.Result.Errors.SimpleError($"Parquet column '{column.Key}' length mismatch (expected {rowCount}).",ErrorCode));if(rowCount==0)return Robotico.Result.Result.Error<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>(new Robotico.Result.Errors.SimpleError("Parquet file contains no data rows.",ErrorCode));var builder=System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string,System.Array>(System.StringComparer.Ordinal);foreach(var column in columns)builder[column.Key]=column.Value.ToArray();return Robotico.Result.Result.Success<System.Collections.Immutable.ImmutableDictionary<string,System.Array>>(builder.ToImmutable());}
static async System.Threading.Tasks.Task ReadColumnIntoAsync(global::Parquet.ParquetRowGroupReader group,global::Parquet.Schema.DataField field,System.Collections.Generic.List<object> target)
{
// String and binary columns, whose CLR types are ReadOnlyMemory<char> and ReadOnlyMemory<byte>,
// are read directly into string[] and byte[][] without reflection.
var clr=field.ClrType;if(clr==typeof(System.ReadOnlyMemory<char>)){var buffer=new string[group.RowCount];await group.ReadAsync(field,buffer.AsMemory()).ConfigureAwait(false);AppendBuffer(buffer,target);return;}
if(clr==typeof(System.ReadOnlyMemory<byte>)){var buffer=new byte[group.RowCount][];await group.ReadAsync(field,buffer.AsMemory()).ConfigureAwait(false);AppendBuffer(buffer,target);return;}
// Nullable value columns need a T? buffer so that missing values survive. For example, a nullable
// int column gets an int?[] and Memory<int?>, and the Nullable overload is closed over int.
if(clr.IsValueType&&field.IsNullable)
{
var nullableType=typeof(System.Nullable<>).MakeGenericType(clr);var buffer=System.Array.CreateInstance(nullableType,group.RowCount);var memory=CreateMemoryInstance(nullableType,buffer);await InvokeReadAsync(NullableReadAsyncMethod.MakeGenericMethod(clr),group,field,memory).ConfigureAwait(false);AppendBuffer(buffer,target);return;}
{var buffer=System.Array.CreateInstance(clr,group.RowCount);var memory=CreateMemoryInstance(clr,buffer);await InvokeReadAsync(NonNullableReadAsyncMethod.MakeGenericMethod(clr),group,field,memory).ConfigureAwait(false);AppendBuffer(buffer,target);}}
/// <summary>
/// GetValue boxes each element, so an empty Nullable entry is added to the list as null.
/// </summary>
static void AppendBuffer(System.Array buffer,System.Collections.Generic.List<object> target){for(int i=0;i<buffer.Length;i++)target.Add(buffer.GetValue(i)!);}
/// <summary>
/// Memory&lt;T&gt; is built over the array itself, so values the reader writes land in buffer.
/// </summary>
static object CreateMemoryInstance(System.Type elementType,System.Array buffer)=>System.Activator.CreateInstance(typeof(System.Memory<>).MakeGenericType(elementType),buffer)!;
/// <summary>
/// The four arguments match the overload selected in GetReadAsyncMethod: field, memory, null for
/// the third parameter, and no cancellation.
/// </summary>
static async System.Threading.Tasks.Task InvokeReadAsync(System.Reflection.MethodInfo readMethod,global::Parquet.ParquetRowGroupReader group,global::Parquet.Schema.DataField field,object memory)
{var task=(System.Threading.Tasks.ValueTask)readMethod.Invoke(group,[field,memory,null,System.Threading.CancellationToken.None])!;await task.ConfigureAwait(false);}
/// <summary>
/// Picks a public generic ReadAsync with four parameters whose second is Memory&lt;X&gt;. When
/// nullable is false, X must be the plain type parameter; when nullable is true, X must be
/// Nullable&lt;T&gt;. The first match wins.
/// </summary>
static System.Reflection.MethodInfo GetReadAsyncMethod(bool nullable)=>typeof(global::Parquet.ParquetRowGroupReader).GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance).Where(m=>m.Name=="ReadAsync"&&m.IsGenericMethodDefinition).Select(m=>new{Method=m,Parameters=m.GetParameters()}).Where(x=>x.Parameters.Length==4&&x.Parameters[1].ParameterType.IsGenericType&&x.Parameters[1].ParameterType.GetGenericTypeDefinition()==typeof(System.Memory<>)).Select(x=>new{x.Method,ArgumentType=x.Parameters[1].ParameterType.GetGenericArguments()[0]}).First(x=>x.ArgumentType.IsGenericType==nullable&&(!nullable||x.ArgumentType.GetGenericTypeDefinition()==typeof(System.Nullable<>))).Method;}
