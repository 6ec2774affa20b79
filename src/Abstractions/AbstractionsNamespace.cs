// The algorithm files import this namespace; it holds no types.
namespace PelraNor.Abstractions;
